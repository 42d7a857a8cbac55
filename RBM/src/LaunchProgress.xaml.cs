using System.Windows;

namespace RBM
{
    /// <summary>
    /// Progress shown while chart windows are created. The launcher reads IsVisible on each step:
    /// the user closing this window (Cancel or the close box) cancels the launch.
    /// </summary>
    public partial class LaunchProgress : Window
    {
        public LaunchProgress()
        {
            InitializeComponent();
        }

        public void SetText(string text)
        {
            txtProgress.Text = text;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
