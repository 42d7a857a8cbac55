/*
 * Builds a whole-number spinner in code: a digits-only NumericTextBox docked beside a two-row grid
 * of repeat buttons that step Value by one. Value is not stored anywhere; each read parses it from
 * the text, and each write sets the text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RBM.Controls
{
    /// <summary>
    /// Whole-number box with up and down buttons. Empty text reads as 0; the down button stops
    /// at 1.
    /// </summary>
    public class NumericUpDown : UserControl
    {
        readonly NumericTextBox _text = new NumericTextBox();

        public NumericUpDown()
        {
            RepeatButton up = new RepeatButton() { Content = "\u25B2", FontSize = 7, Padding = new Thickness(2, 0, 2, 0) };
            RepeatButton down = new RepeatButton() { Content = "\u25BC", FontSize = 7, Padding = new Thickness(2, 0, 2, 0) };
            up.Click += (s, e) => Value = Value + 1;
            // Empty text reads as 0, so Down on an empty box gives Math.Max(1, -1) = 1, and Down
            // from 1 stays at 1.
            down.Click += (s, e) => Value = Math.Max(1, Value - 1);

            Grid buttons = new Grid();
            buttons.RowDefinitions.Add(new RowDefinition());
            buttons.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(down, 1);
            buttons.Children.Add(up);
            buttons.Children.Add(down);

            DockPanel panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            panel.Children.Add(buttons);
            // The text box is added last, so the DockPanel gives it the space the buttons leave.
            panel.Children.Add(_text);
            Content = panel;
        }

        public int Value
        {
            get
            {
                int value;
                // Digit strings too long for an int, such as "99999999999", fail TryParse and read
                // as 0 too.
                return int.TryParse(_text.Text, out value) ? value : 0;
            }
            set
            {
                _text.Text = value.ToString();
            }
        }
    }
}
