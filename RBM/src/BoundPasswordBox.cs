/*
 * Attached property that mirrors a PasswordBox's Password into a bindable string, two-way by
 * default. A change to the property writes into the box. Typing in the box raises PasswordChanged,
 * which writes back to the property. The static _updating flag marks that write-back so the change
 * handler does not assign the same text to Password again.
 */
using System.Windows;
using System.Windows.Controls;

namespace RBM
{
    public class BoundPasswordBox
    {
        public static readonly DependencyProperty BoundPasswordProperty = DependencyProperty.RegisterAttached(
            "BoundPassword", typeof(string), typeof(BoundPasswordBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged));

        /// <summary>
        /// Static, so it is shared by every box that uses this property; it is only true during a
        /// PasswordChanged write-back.
        /// </summary>
        private static bool _updating = false;

        public static string GetBoundPassword(DependencyObject d)
        {
            return (string)d.GetValue(BoundPasswordProperty);
        }

        public static void SetBoundPassword(DependencyObject d, string value)
        {
            d.SetValue(BoundPasswordProperty, value);
        }

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox passwordBox = d as PasswordBox;
            if (passwordBox != null)
            {
                // The handler is removed before it is added again below, so each change leaves
                // exactly one subscription however often the property changes.
                passwordBox.PasswordChanged -= PasswordChanged;
            }

            if (e.NewValue != null)
            {
                if (!_updating)
                {
                    passwordBox.Password = e.NewValue.ToString();
                }
            }
            else
            {
                // A null value clears the box rather than leaving the old password in it.
                passwordBox.Password = string.Empty;
            }

            passwordBox.PasswordChanged += PasswordChanged;
        }

        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            _updating = true;
            SetBoundPassword(passwordBox, passwordBox.Password);
            _updating = false;
        }
    }
}
