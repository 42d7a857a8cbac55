/*
 * Builds a row of three caption buttons in code and turns each button's Click into an event of its
 * own: HelpClicked, MinimizeClicked or CloseClicked. The hosting window subscribes to these events
 * and acts on them.
 */
using System.Windows;
using System.Windows.Controls;

namespace RBM.Controls
{
    /// <summary>
    /// Help, minimize and close buttons for the header of a window without a system caption.
    /// The window decides what each one does.
    /// </summary>
    public class WindowButtons : UserControl
    {
        public event RoutedEventHandler HelpClicked;
        public event RoutedEventHandler MinimizeClicked;
        public event RoutedEventHandler CloseClicked;

        public WindowButtons()
        {
            StackPanel panel = new StackPanel() { Orientation = Orientation.Horizontal };
            panel.Children.Add(CreateButton("?", "Help", (s, e) => Raise(HelpClicked, e)));
            panel.Children.Add(CreateButton("_", "Minimize", (s, e) => Raise(MinimizeClicked, e)));
            panel.Children.Add(CreateButton("X", "Close", (s, e) => Raise(CloseClicked, e)));
            Content = panel;
        }

        static Button CreateButton(string text, string toolTip, RoutedEventHandler click)
        {
            // Focusable is false, so a click leaves the keyboard focus where it was in the window.
            Button button = new Button() { Content = text, ToolTip = toolTip, Width = 22, Margin = new Thickness(2, 0, 0, 0), Focusable = false };
            button.Click += click;
            return button;
        }

        void Raise(RoutedEventHandler handler, RoutedEventArgs e)
        {
            if (handler != null)
            {
                // The sender becomes this control rather than the button, and the button's event
                // args are passed on unchanged. With no subscriber, the click does nothing.
                handler(this, e);
            }
        }
    }
}
