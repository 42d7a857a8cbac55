using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using RBM.Interfaces;

namespace RBM.Controls
{
    /// <summary>
    /// Shows a drop-down of the provider's matches under a text box while the user types. Up and
    /// Down move through it, Enter or a click takes the entry, Escape or leaving the box closes it.
    /// </summary>
    public class AutoCompleteManager
    {
        TextBox _textBox;
        readonly Popup _popup = new Popup();
        readonly ListBox _list = new ListBox();

        /// <summary>
        /// Set while the manager writes the text itself, so that change opens no drop-down.
        /// </summary>
        bool _settingText;

        public IAutoCompleteDataProvider DataProvider { get; set; }

        public void AttachTextBox(TextBox textBox)
        {
            // Loaded runs again each time the box is loaded, so it is hooked once only.
            if (_textBox != null)
            {
                return;
            }

            _textBox = textBox;
            _list.MaxHeight = 160;
            _list.PreviewMouseLeftButtonDown += List_PreviewMouseLeftButtonDown;
            _popup.Child = _list;
            _popup.PlacementTarget = textBox;
            _popup.Placement = PlacementMode.Bottom;
            // The drop-down does not take the mouse; it closes when the box loses the focus.
            _popup.StaysOpen = true;

            textBox.TextChanged += TextBox_TextChanged;
            textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            textBox.LostKeyboardFocus += (s, e) => _popup.IsOpen = false;
        }

        void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_settingText || DataProvider == null || !_textBox.IsKeyboardFocusWithin)
            {
                return;
            }

            string text = _textBox.Text;
            string[] items = text.Length == 0 ? new string[0] : DataProvider.GetItems(text).Where(i => i != text).ToArray();

            _list.ItemsSource = items;
            _list.MinWidth = _textBox.ActualWidth;
            _popup.IsOpen = items.Length > 0;
        }

        void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_popup.IsOpen)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Down:
                    _list.SelectedIndex = (_list.SelectedIndex + 1) % _list.Items.Count;
                    _list.ScrollIntoView(_list.SelectedItem);
                    e.Handled = true;
                    break;
                case Key.Up:
                    _list.SelectedIndex = _list.SelectedIndex <= 0 ? _list.Items.Count - 1 : _list.SelectedIndex - 1;
                    _list.ScrollIntoView(_list.SelectedItem);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    if (_list.SelectedItem != null)
                    {
                        Take((string)_list.SelectedItem);
                        e.Handled = true;
                    }
                    break;
                case Key.Escape:
                    _popup.IsOpen = false;
                    e.Handled = true;
                    break;
            }
        }

        void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The item is taken here, before the list would take the keyboard focus from the box.
            DependencyObject element = e.OriginalSource as DependencyObject;
            while (element is Visual && !(element is ListBoxItem))
            {
                element = VisualTreeHelper.GetParent(element);
            }
            ListBoxItem listItem = element as ListBoxItem;
            if (listItem != null)
            {
                Take((string)listItem.Content);
                e.Handled = true;
            }
        }

        void Take(string item)
        {
            _settingText = true;
            _textBox.Text = item;
            _textBox.CaretIndex = item.Length;
            _settingText = false;
            _popup.IsOpen = false;
        }
    }
}
