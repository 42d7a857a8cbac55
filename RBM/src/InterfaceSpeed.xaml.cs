using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace RBM
{
    /// <summary>
    /// Asks for the speed of an interface whose speed the device did not report. ShowDialog
    /// returns true on OK; SpeedValue is then the speed in bits per second.
    /// </summary>
    public partial class InterfaceSpeed : Window
    {
        public InterfaceSpeed(string hostName, string interfaceName)
        {
            InitializeComponent();
            txtMessage.Text = string.Format("The speed of interface {0} on {1} is unknown. Enter its speed:", interfaceName, hostName);
        }

        public double SpeedValue { get; private set; }

        private void txtSpeed_TextChanged(object sender, TextChangedEventArgs e)
        {
            long value;
            btnOK.IsEnabled = long.TryParse(txtSpeed.Text, out value) && value > 0;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            double unit = double.Parse((string)((ComboBoxItem)cbUnit.SelectedItem).Tag, CultureInfo.InvariantCulture);
            SpeedValue = long.Parse(txtSpeed.Text) * unit;
            DialogResult = true;
        }
    }
}
