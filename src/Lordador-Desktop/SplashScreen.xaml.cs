/*
 * Splash window shown during startup that sets its title and subtitle when constructed.
 */
using System.Windows;

namespace brarovio
{
    public partial class SplashScreen : Window
    {
        public void UpdateStatus(string message)
        {
            // Dispatcher.Invoke lets UpdateStatus be called from threads other than the UI thread.
            Dispatcher.Invoke(() =>
            {
                statusText.Text = message;
            });
        }

        private void SetVariantText()
        {
            this.Title = "Lordador Nest";
            // FindName returns null when no element has that name, so a missing subtitle is simply
            // skipped.
            var subtitle = this.FindName("subtitleText") as System.Windows.Controls.TextBlock;
            if (subtitle != null)
            {
                subtitle.Text = "NEST";
            }
        }

        public SplashScreen()
        {
            InitializeComponent();
            SetVariantText();
        }
    }
}
