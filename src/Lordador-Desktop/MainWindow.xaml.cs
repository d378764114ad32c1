/*
 * Launches a backend server executable from the install folder and reads its standard output for a
 * port announcement and a ready marker. Once both arrive, it points an embedded WebView2 at a
 * loopback URL. InitializeApp drives the sequence and reports progress to the splash through
 * UpdateStatus. StartBackendAndGetPort returns either a port or an error text, and each failure
 * goes to ShowError, which closes the splash and shows the error panel. The backend process is
 * kept in a field so that closing the window or pressing the close button kills it and ends the
 * application.
 */
using System;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace brarovio
{
    public partial class MainWindow : Window
    {
        // The relative path to the backend executable within the installation folder
        private const string BackendPath = "app.dist/Lordador Nest Server.exe";
        
        /// <summary>
        /// Stays null if startup stops before launch, so both close paths skip the kill through the
        /// null-conditional call.
        /// </summary>
        private Process? _backendProcess;
        private SplashScreen? _splash;
        /// <summary>
        /// Empty until the backend reports its port; for example, port 5123 gives the loopback URL
        /// ending in :5123/.
        /// </summary>
        private string _serverUrl = "";

        public MainWindow(SplashScreen? splash = null)
        {
            InitializeComponent();
            _splash = splash;
            this.Title = "Lordador Nest";

            this.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Being async void, this cannot be awaited by App, so every failure has to be caught here;
        /// each early return leaves the error panel showing.
        /// </summary>
        public async void InitializeApp()
        {
            try
            {
                // Give splash screen time to render
                await Task.Delay(100);

                UpdateStatus("Checking backend services...");

                // Get the directory where this executable is running
                var exeDirectory = AppContext.BaseDirectory;
                var fullBackendPath = Path.Combine(exeDirectory, BackendPath);

                // Checking first turns a missing install file into a readable message instead of a
                // process start exception.
                if (!File.Exists(fullBackendPath))
                {
                    ShowError($"Backend executable not found at:\n{fullBackendPath}");
                    return;
                }

                UpdateStatus("Starting backend server...");

                // Start the backend process and wait for it to output the port
                var (port, error) = await StartBackendAndGetPort(fullBackendPath);
                // An empty error means success; any non-empty text comes from a timeout, and the
                // port is then 0.
                if (!string.IsNullOrEmpty(error))
                {
                    ShowError(error);
                    return;
                }

                _serverUrl = $"http://127.0.0.1:{port}/";

                UpdateStatus("Initializing UI Engine...");
                try
                {
                    var userDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Lordador", "webview2");
                    
                    if (!Directory.Exists(userDataFolder))
                        Directory.CreateDirectory(userDataFolder);

                    // WebView2 creates its controller only once the window has a handle
                    this.Show();
                    // InvokeAsync returns a task wrapping the lambda's own task; awaiting twice
                    // waits until the environment is created and navigation is set, not only until
                    // the lambda starts.
                    await await Dispatcher.InvokeAsync(async () => {
                        // Passing null for the browser folder uses the installed runtime, and a
                        // per-user data folder keeps the browser profile between runs.
                        var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                        await this.webView.EnsureCoreWebView2Async(env);
                        this.webView.Source = new Uri(_serverUrl);
                    });
                }
                catch (Exception webviewEx)
                {
                    ShowError($"WebView2 initialization failed:\n{webviewEx.Message}\n\nPlease ensure WebView2 Runtime is installed from:\nhttps://developer.microsoft.com/en-us/microsoft-edge/webview2/");
                    return;
                }

                UpdateStatus("Loading content...");
                // This is a fixed wait and is not tied to navigation actually completing.
                await Task.Delay(1500); // Give WebView2 time to render

                UpdateStatus("Ready.");
                await Task.Delay(500); // Brief pause for "Ready" message

                // Transition: show main window, close splash
                this.Opacity = 1;
                this.Show();
                _splash?.Close();

                // Hide loading panel and show main content
                loadingPanel.Visibility = Visibility.Collapsed;
                webView.Visibility = Visibility.Visible;

                // Switch to normal shutdown mode so the app closes with the main window
                Application.Current.Dispatcher.Invoke(() => {
                    // From here on, closing the main window ends the application; until now the
                    // explicit mode meant a hidden main window did not matter.
                    Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    Application.Current.MainWindow = this;
                });
            }
            catch (Exception ex)
            {
                ShowError($"An unexpected error occurred: {ex.Message}");
            }
        }

        private void UpdateStatus(string message)
        {
            _splash?.UpdateStatus(message);
        }

        /// <summary>
        /// Waits in two stages: up to 15 seconds for a line containing PORT followed by digits,
        /// then up to 100 more seconds for a line containing READY. It returns (port, "") on
        /// success, or (0, message) with the captured stdout and stderr.
        /// </summary>
        private async Task<(int port, string error)> StartBackendAndGetPort(string executablePath)
        {
            // Output handlers complete these sources, and TrySetResult means repeated matching
            // lines are ignored instead of throwing.
            var portTcs = new TaskCompletionSource<int>();
            var readyTcs = new TaskCompletionSource<bool>();
            // Zero means no port has been seen yet; once it is set, later PORT lines are no longer
            // matched.
            int detectedPort = 0;

            _backendProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(executablePath)
                },
                EnableRaisingEvents = true
            };

            var errorOutput = new System.Text.StringBuilder();
            var debugOutput = new System.Text.StringBuilder();

            _backendProcess.OutputDataReceived += (s, e) => {
                if (string.IsNullOrEmpty(e.Data)) return;
                debugOutput.AppendLine(e.Data);

                if (detectedPort == 0)
                {
                    // For example, "Listening PORT:8765" yields 8765. A digit run too large for
                    // int fails TryParse and is skipped, so the wait continues.
                    var match = System.Text.RegularExpressions.Regex.Match(e.Data, @"PORT:(\d+)");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int p))
                    {
                        detectedPort = p;
                        portTcs.TrySetResult(p);
                    }
                }

                // READY is checked on every line, including the port line, so a single line
                // carrying both completes both stages.
                if (e.Data.Contains("READY"))
                {
                    readyTcs.TrySetResult(true);
                }
            };

            _backendProcess.ErrorDataReceived += (s, e) => {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    errorOutput.AppendLine(e.Data);
                }
            };

            // Handlers are attached before Start and reading begins right after it, so no early
            // lines are missed.
            _backendProcess.Start();
            _backendProcess.BeginOutputReadLine();
            _backendProcess.BeginErrorReadLine();

            var portTimeoutTask = Task.Delay(15000);
            // WhenAny returns whichever task finished first; comparing it with the delay tells a
            // timeout apart from a reported port.
            var portCompleted = await Task.WhenAny(portTcs.Task, portTimeoutTask);

            if (portCompleted == portTimeoutTask)
            {
                var errors = errorOutput.ToString();
                var message = $"Backend failed to report port within 15 seconds.\n\nBackend Output:\n{debugOutput.ToString()}";
                if (!string.IsNullOrEmpty(errors))
                {
                    message += $"\n\nBackend Errors:\n{errors}";
                }
                return (0, message);
            }

            // The 100 seconds are counted from when the port arrived. A READY line that came
            // earlier has already completed the task.
            var readyTimeoutTask = Task.Delay(100000);
            var readyCompleted = await Task.WhenAny(readyTcs.Task, readyTimeoutTask);

            if (readyCompleted == readyTimeoutTask)
            {
                var errors = errorOutput.ToString();
                var message = $"Backend reported port but failed to signal ready within 100 seconds.\nThe server may be performing a long database migration or encountered an error.\n\nBackend Output:\n{debugOutput.ToString()}";
                if (!string.IsNullOrEmpty(errors))
                {
                    message += $"\n\nBackend Errors:\n{errors}";
                }
                return (0, message);
            }

            return (detectedPort, "");
        }

        /// <summary>
        /// On this path the shutdown mode stays explicit, so the app ends through OnClosed or the
        /// close button rather than automatically.
        /// </summary>
        private void ShowError(string message)
        {
            this.Show(); // Make main window visible
            _splash?.Close();
            loadingPanel.Visibility = Visibility.Collapsed;
            webView.Visibility = Visibility.Collapsed;
            errorPanel.Visibility = Visibility.Visible;
            errorMessage.Text = message;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Full shutdown: kill backend and exit completely
            _backendProcess?.Kill();
            Application.Current.Shutdown();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Always kill backend when window closes
            _backendProcess?.Kill();
            // Shutdown is called directly because the explicit mode set at startup may still be
            // active when this window closes.
            Application.Current.Shutdown();
            base.OnClosed(e);
        }
    }
}
