using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GenericObnenexRestoreTool {

    // implements the logic to modify the Installer Class
    internal partial class Controller {

        // View reference
        private readonly MainWindow view;

        // Installer Objects
        private readonly ResourceExtractor resourceExtractor;
        private readonly MediaDeviceVerifier mediaDeviceVerifier;
        private readonly SystemFilesHandler systemFilesHandler;
        private readonly DriverInstaller driverInstaller;
        private readonly UWPInstaller uwpInstaller;


        // UWP Name
        /// <summary>
        /// Must equal the winget ID in UWPInstaller so the Store page opened is the same product.
        /// </summary>
        private readonly string uwpId = "9N36PPMP8S23";

        // Installation logs
        private string logs = string.Empty;


        /// <summary>
        /// Events are subscribed once here. After a run the install button becomes "OK" or "Contact
        /// us", so the install sequence runs at most once per window.
        /// </summary>
        public Controller(MainWindow view) {
            // Set the view field
            this.view = view;

            // Background
            // Set background
            view.MainWindowGrid.Background = new LinearGradientBrush {
                // More colors: https://docs.microsoft.com/en-us/dotnet/api/system.windows.media.colors
                GradientStops = {
                    new GradientStop(Colors.Aquamarine, 0),
                    new GradientStop(Colors.PaleTurquoise, 0.5),
                    new GradientStop(Colors.White, 1)
                }
            };

            // Load resources
            // Welcome text
            // Reached only when both checks pass. The && skips device matching after a failed
            // extraction, so only the first failure message is shown.
            if (ExtractResources() && SelectInstalledInfs()) {
                view.LogsBlock.Text = "\n\n\n\n\n\n\n" +
                    "   Generic Obnenex Restore Tool\n";

                view.LogsBlock.Text += "   Click Install to begin the restoration process.\n";
            }


            // Register for the installer events we will need
            // Load progress event
            // Every helper's progress and log events feed the same two handlers. They are attached
            // only after the startup checks.
            resourceExtractor = new ResourceExtractor();
            resourceExtractor.ResourceExtractingProgressChanged += OnProgressChanged;
            resourceExtractor.LogsGenerated += OnLogsGenerated;

            mediaDeviceVerifier = new MediaDeviceVerifier();
            mediaDeviceVerifier.MediaDeviceVerifyProgressChanged += OnProgressChanged;
            mediaDeviceVerifier.LogsGenerated += OnLogsGenerated;

            systemFilesHandler = new SystemFilesHandler();
            systemFilesHandler.SystemFilesHandlerProgressChanged += OnProgressChanged;
            systemFilesHandler.LogsGenerated += OnLogsGenerated;

            driverInstaller = new DriverInstaller();
            driverInstaller.DriverInstallProgressChanged += OnProgressChanged;
            driverInstaller.LogsGenerated += OnLogsGenerated;

            uwpInstaller = new UWPInstaller();
            uwpInstaller.UWPInstallProgressChanged += OnProgressChanged;
            uwpInstaller.LogsGenerated += OnLogsGenerated;

        }



        /// <summary>
        /// Resinstall Obnenex Driver and UWP Method
        /// Handle install button event
        /// </summary>
        public async Task BtnInstall_Click(object sender, EventArgs e) {
            var installSucceeded = false;
            var uwpAppInstalled = false;

            // The button text doubles as state. The next click acts on the text assigned at the
            // end of a run, so these strings must match those assignments exactly.
            if (view.InstallBtn.Content.ToString() == "OK") {
                Application.Current.Shutdown();
                return;
            } else if ((view.InstallBtn.Content.ToString() == "Contact us")) {
                Process.Start(new ProcessStartInfo("http://support-desk.example") { UseShellExecute = true });
                return;
            }

            logs = string.Empty;
            view.LogsBlock.Text = string.Empty;
            view.WelcomeLogo.Visibility = Visibility.Hidden;

            view.InstallBtn.IsEnabled = false;

            view.ProgressBar.Visibility = Visibility.Visible;
            view.ProgressBar.Value = 0;
            // Load color animation
            var colorAnimation = new ColorAnimation {
                From = Colors.Green,
                To = Colors.Aquamarine,
                Duration = TimeSpan.FromSeconds(2),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            // This is the brush declared in the window markup. The same instance is used
            // afterwards to stop the animation.
            var progressBarBrush = (SolidColorBrush)view.ProgressBar.Foreground;
            progressBarBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);


            // Processing begin
            // Steps run in order over contiguous progress slices from 0 to 100. The first
            // exception skips every later step and leaves success false.
            try {

                // Phase 0
                await resourceExtractor.ExtractResourcesAsync(0, 10);


                // Phase 1 Get the installer we need (based on Verification)
                var INFLoader = await mediaDeviceVerifier.GetMatchedExtInfAsync(10, 20);


                // Each phase reports absolute values inside its own adjacent slice of 0..100. Zero
                // INFs skips every phase and leaves installSucceeded false, so the failure screen
                // replaces the message below.
                if (INFLoader.GetINFsToBeInstalled().Count > 0) {

                    // Phase 2 Delete the UWP if exists
                    await uwpInstaller.UninstallUwpAppAsync(20, 30);


                    // Phase 3 Delete the Obnenex driver registry if exists
                    await driverInstaller.DeleteObnenexRegistryKeysAsync(30, 40);


                    // Phase 4 Delete the Obnenex driver if exists
                    await driverInstaller.UninstallINFsAsync(40, 50);

                    // Remove the suite's service and folders; this reports no progress.
                    await systemFilesHandler.RemoveSystemFilesAsync();


                    // Phase 5
                    await driverInstaller.InstallDriverAsync(INFLoader, 50, 70);


                    // Phase 6
                    // False means winget was missing or the package was not detected. The run
                    // still counts as successful and then opens the Store page.
                    uwpAppInstalled = await uwpInstaller.InstallUwpAppAsync(70, 90);


                    // Phase 7
                    await resourceExtractor.ClearResourcesAsync(90, 100);

                    // This is reached only when every phase returned without throwing.
                    // uwpAppInstalled separately holds whether winget installed the app.
                    installSucceeded = true;
                } else {

                    // Remove driver installation option
                    view.LogsBlock.Text += "======= Installation Cancelled =======\n";

                    view.LogsBlock.Text += "The audio devices are not detected, or your PC might not be Obnenex platform product.\n" +
                        "Please restart your system and run the tool again.\n";
                }


                INFLoader = null;
            } catch (Exception ex) {

                // installSucceeded stays false here, so the failure screen follows. These details
                // survive only in the logs snapshot taken below.
                view.LogsBlock.Text += "Installation failed: " + ex.Message + "\n";
                view.LogsBlock.Text += "Details: " + ex.StackTrace + "\n";

                view.LogsScroller.ScrollToBottom();

            }


            // installSucceeded is overwritten with the result of opening the store page. Failing to
            // launch the store turns the run into the failure screen.
            // Open Obnenex UWP page once the installation is completed
            if (installSucceeded && !uwpAppInstalled) {

                // Installation has succeeded, but the UWP could not be installed automatically.
                installSucceeded = await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-windows-store://pdp/?ProductId=" + uwpId));
                // If the Store page cannot be opened, the run is reported as failed.
                if (!installSucceeded) {
                    view.LogsBlock.Text += "Unable to open Microsoft Store.";
                }

            }


            // The snapshot must come before the summary text replaces LogsBlock. Save Logs writes
            // this copy, which keeps the phase logs and any exception details.
            logs = view.LogsBlock.Text;

            view.InstallBtn.IsEnabled = true;
            view.RebootBtn.Visibility = Visibility.Visible;


            view.LogsBlock.FontSize = 16;
            view.LogsBlock.Foreground = Brushes.Navy;
            // Stop flashing the bar
            // Passing null stops the pulsing animation.
            progressBarBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);

            if (installSucceeded) {

                view.ProgressBar.Value = 100;

                if (!uwpAppInstalled) {
                    view.LogsBlock.Text = "\n\n\n\n" +
                        "FINAL STEP: Download Obnenex from the Microsoft Store.\n" +
                        "\n\nA system restart will be required to complete the installation.\n";
                } else {
                    view.LogsBlock.Text = "\n\n\n\n\n\nYou need to restart your computer to complete the installation.\n";
                }

                view.LogsBlock.Text += "Reboot now or click \"OK\" if you plan to restart later.";

                view.InstallBtn.Content = "OK";

            } else {

                view.ProgressBar.Value = 0;
                view.InstallBtn.Content = "Contact us";

                // This label turns the second button from reboot into log saving.
                view.RebootBtn.Content = "Save Logs";
                view.RebootBtn.Foreground = Brushes.White;
                view.RebootBtn.Background = Brushes.MediumAquamarine;
                view.RebootBtn.BorderBrush = Brushes.White;

                view.LogsBlock.Foreground = Brushes.Red;

                view.LogsBlock.Text = "\n\n\n\n\n" +
             "Installation failed.\n" +
             "Please restart your system and run the tool again.\n" +
             "Or click \"Save Logs\" to collect the logs.\n" +
             "And contact our support team for assistance.";

            }

        }



        // Reboot/Log collect event handler.
        public async Task BtnReboot_Click(object sender, EventArgs e) {

            if (view.RebootBtn.Content.ToString() == "Save Logs") {

                view.RebootBtn.IsEnabled = false;

                // Writes to the working directory and overwrites any earlier file. The button is
                // disabled, so the snapshot is written once.
                File.WriteAllText(Path.Combine(Directory.GetCurrentDirectory(), "NHLogs.txt"), logs);

                return;
            }

            await Task.Run(() => {
                // Restarts with zero delay, started off the UI thread.
                // /r restarts the machine and /t 0 sets no delay.
                Process.Start("ShutDown", "/r /t 0");
            });
        }



        /// <summary>
        /// This is called from background threads. Dispatcher.Invoke is synchronous, so the raising
        /// thread waits until the UI has applied the update.
        /// </summary>
        public void OnProgressChanged(int percentage) {
            // Update UI elements on the main thread
            view.Dispatcher.Invoke(() => {
                view.ProgressBar.Value = percentage;
            });
        }


        public void OnLogsGenerated(string message) {
            // Update UI elements on the main thread
            // Events arrive on worker threads, and Invoke runs the update on the UI thread,
            // blocking the caller until it finishes.
            view.Dispatcher.Invoke(() => {
                view.LogsBlock.Text += message + "\n";

                view.LogsScroller.ScrollToBottom();
            });
        }

    }

}
