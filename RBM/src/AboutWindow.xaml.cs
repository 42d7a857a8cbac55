/*
 * Shows the assembly version in an about window, opens a product web page when the image is
 * clicked, closes on a left click elsewhere on the window, and switches the window to software
 * rendering when the settings ask for it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace RBM
{
    public partial class AboutWindow
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public AboutWindow()
        {
            InitializeComponent();
            // The version comes from this class's own assembly, so it is whatever version that
            // assembly was built with.
            txrVersion.Text = GetType().Assembly.GetName().Version.ToString();
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start("http://www.vendor.example/products/");
            }
            catch (Exception) { }
            // Marking the event handled keeps it from bubbling on to the window's left-button
            // handler, which would close the window.
            e.Handled = true;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded because the window's presentation source only exists once the window
            // has been shown.
            if (Settings.SoftwareGraphicsOverride)
            {
                (PresentationSource.FromVisual(this) as HwndSource).CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            }
        }
    }
}
