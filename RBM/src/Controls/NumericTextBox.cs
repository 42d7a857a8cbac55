using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RBM.Controls
{
    /// <summary>
    /// Text box that takes digits only, typed or pasted.
    /// </summary>
    public class NumericTextBox : TextBox
    {
        public NumericTextBox()
        {
            DataObject.AddPastingHandler(this, OnPasting);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !IsDigits(e.Text);
            base.OnPreviewTextInput(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The space bar does not raise text input in a text box, so it is stopped here.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            string text = e.DataObject.GetData(typeof(string)) as string;
            if (!IsDigits(text))
            {
                e.CancelCommand();
            }
        }

        static bool IsDigits(string text)
        {
            return !string.IsNullOrEmpty(text) && text.All(c => c >= '0' && c <= '9');
        }
    }
}
