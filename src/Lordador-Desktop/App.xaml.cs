/*
 * Starts the desktop shell by showing a splash window and handing it to the main window's
 * asynchronous startup. If setup throws, the error is shown in a message box and the process exits
 * with code 1.
 */
using System;
using System.Windows;

namespace brarovio
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            try {
                base.OnStartup(e);
                // Explicit shutdown keeps the process running while only the splash is visible;
                // the main window changes this once loading finishes.
                this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                SplashScreen splash = new SplashScreen();
                splash.Show();

                MainWindow mw = new MainWindow(splash);
                this.MainWindow = mw;
                // Only exceptions thrown before InitializeApp's first await reach this catch;
                // later failures are handled inside that method.
                mw.InitializeApp();
            } catch (Exception ex) {
                MessageBox.Show("Startup Error: " + ex.Message + "\n" + ex.StackTrace);
                Current.Shutdown(1);
            }
        }
    }
}
