using System.Windows;
using System.Windows.Controls;

namespace RBM.Controls
{
    /// <summary>
    /// Password box whose Password can be bound, and which can show its text (IsInTextMode).
    /// The text is kept in a hidden AutoCompleteTextBox as well, so AddText offers earlier
    /// entries while the text is shown and TextChanged bubbles up on every change.
    /// </summary>
    public class PasswordBoxAdv : UserControl
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
            "Password", typeof(string), typeof(PasswordBoxAdv),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

        readonly PasswordBox _passwordBox = new PasswordBox();
        readonly AutoCompleteTextBox _textBox = new AutoCompleteTextBox();

        /// <summary>
        /// Set while one of the boxes is being written, so the write does not come back.
        /// </summary>
        bool _updating;

        public PasswordBoxAdv()
        {
            _textBox.Visibility = Visibility.Collapsed;
            _passwordBox.PasswordChanged += (s, e) => OnInput(_passwordBox.Password);
            _textBox.TextChanged += (s, e) => OnInput(_textBox.Text);

            Grid grid = new Grid();
            grid.Children.Add(_passwordBox);
            grid.Children.Add(_textBox);
            Content = grid;
        }

        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        public bool IsInTextMode
        {
            get
            {
                return _textBox.Visibility == Visibility.Visible;
            }
            set
            {
                _textBox.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                _passwordBox.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Adds an entry to the suggestions. (Hides ContentControl's AddText, which only takes
        /// text content from XAML.)
        /// </summary>
        public new void AddText(string text)
        {
            _textBox.AddText(text);
        }

        void OnInput(string text)
        {
            if (_updating)
            {
                return;
            }
            // SetCurrentValue keeps the binding, which then updates its source as its trigger says.
            SetCurrentValue(PasswordProperty, text);
        }

        static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordBoxAdv box = (PasswordBoxAdv)d;
            string text = (string)e.NewValue ?? string.Empty;

            box._updating = true;
            if (box._passwordBox.Password != text)
            {
                box._passwordBox.Password = text;
            }
            if (box._textBox.Text != text)
            {
                box._textBox.Text = text;
            }
            box._updating = false;
        }
    }
}
