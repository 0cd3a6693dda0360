using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using Windows.System;
using System.Configuration.Install;

namespace GenericObnenexRestoreTool
{
    /// <summary>
    /// Drives the restore run. Button labels double as state because both click handlers branch on
    /// the current Content text, so any relabelling must match those comparisons.
    /// </summary>
    internal class Controller
    {
        private readonly MainWindow view;
        private readonly ResourceExtractor resourceCleaner;
        private readonly SystemFilesHandler systemFilesHandler;
        private readonly DriverInstaller driverInstaller;
        private readonly UWPInstaller uwpInstaller;
        /// <summary>
        /// Must equal the winget ID in UWPInstaller so the Store page opened is the same product.
        /// </summary>
        private readonly string uwpId = "9N36PPMP8S23";
        private string logs = string.Empty;

        /// <summary>
        /// Stays null when extraction or device matching fails. The Install button then reads
        /// "Contact us", so InstallDriverAsync is never reached with it.
        /// </summary>
        private INFLoader targetINFs;

        public Controller(MainWindow view) 
        {
            this.view = view;

            // Set background
            LinearGradientBrush gradientBrush = new LinearGradientBrush();
            gradientBrush.GradientStops.Add(new GradientStop(Colors.Aquamarine, 0.0));
            gradientBrush.GradientStops.Add(new GradientStop(Colors.PaleTurquoise, 0.5));
            gradientBrush.GradientStops.Add(new GradientStop(Colors.White, 1.0));
            view.MainWindowGrid.Background = gradientBrush;

            // Load resources
            if (ExtractResources() && SelectInstalledInfs())
            {
                // Reached only when both checks pass. The && skips device matching after a failed
                // extraction, so only the first failure message is shown.
                view.LogsBlock.Text = "\n\n\n\n\n\n\n   Generic Obnenex Restore Tool\n";
                view.LogsBlock.Text += "   Click Install to begin the restoration process.\n";
            }

            // Load progress event
            resourceCleaner = new ResourceExtractor();
            // Every helper's progress and log events feed the same two handlers. They are attached
            // only after the startup checks.
            resourceCleaner.ResourceExtractingProgressChanged += OnProgressChanged;
            resourceCleaner.LogsGenerated += OnLogsGenerated;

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
        /// Extract the necessary resources
        /// </summary>
        private bool ExtractResources()
        {
            try
            {
                // This separate instance has no subscribers, so extraction progress and logs are
                // not shown.
                var resourceCleaner = new ResourceExtractor();
                resourceCleaner.ExtractResources();
            }
            catch(Exception e)
            {
                string desc = "Failed to extract necessary files for restoring Obnenex.";
                string message = e.Message + "\n";
                message += "Details: " + e.StackTrace;

                ShowInitFailedMsg(desc, message);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Select target INFs that are installed
        /// </summary>
        private bool SelectInstalledInfs()
        {
            try
            {
                MediaDeviceVerifier mediaDeviceVerifier = new MediaDeviceVerifier();
                var (extInfs, foundHWIDs) = mediaDeviceVerifier.GetMatchedExtInf();
                // Matching succeeds only if at least one INF is left to install. Otherwise every
                // detected hardware ID is listed, one per line.
                if (extInfs.GetINFsToBeInstalled().Count > 0)
                {
                    targetINFs = extInfs;
                    return true;
                }
                // We also print out the full list of audio device hardware IDs.
                string desc = "No supported audio codec found on this device.\nThe following are the audio device hardware IDs detected on your system:";
                string meesages = string.Join(Environment.NewLine, foundHWIDs);
                ShowInitFailedMsg(desc, meesages);
            }
            catch(Exception e) 
            {
                string desc = "An error occurred while searching for a supported audio device.";
                string message = e.Message + "\n";
                message += "Details: " + e.StackTrace;

                ShowInitFailedMsg(desc, message);
            }
              
            return false;
        }

        /// <summary>
        /// Show message when init failed
        /// </summary>
        private void ShowInitFailedMsg(string desc, string messages)
        {
            // Reveals FailedDesc, whose layout height is 0, and shrinks the log area from 280 to
            // 170 to make room. The "Contact us" label also disables the install path.
            view.WelcomeLogo.Visibility = Visibility.Hidden;
            view.InstallBtn.Content = "Contact us";
            view.LogsScroller.Height = 170;
            view.FailedDesc.Height = 80;
            view.FailedDesc.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFC6C85"));
            view.FailedDesc.Text = desc;
            view.LogsBlock.Text = messages;
            view.LogsScroller.ScrollToBottom();
        }

        /// <summary>
        /// Handle install button event
        /// </summary>
        public async Task BtnInstall_Click(object sender, EventArgs e)
        {
            if (view.InstallBtn.Content.ToString() == "OK")
            {
                System.Windows.Application.Current.Shutdown();
            }
            else if (view.InstallBtn.Content.ToString() == "Contact us")
            {
                Process.Start("http://support.example");
            }
            else
            {
                logs = string.Empty;
                view.LogsBlock.Text = string.Empty;
                view.WelcomeLogo.Visibility = Visibility.Hidden;
                view.InstallBtn.IsEnabled = false;
                view.ProgressBar.Visibility = Visibility.Visible;
                view.ProgressBar.Value = 0;

                // Load color animation
                var colorAnimation = new ColorAnimation
                {
                    From = Colors.Green,
                    To = Colors.Aquamarine,
                    Duration = TimeSpan.FromSeconds(2),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                var brush = (SolidColorBrush)view.ProgressBar.Foreground;
                brush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);

                // Processing begin
                bool success = false, obnenexUWPInstalled = false;
                // Steps run in order over contiguous progress slices from 0 to 100. The first
                // exception skips every later step and leaves success false.
                try
                {
                    await uwpInstaller.UninstallUwpAppAsync(0, 20);
                    await driverInstaller.DeleteObnenexRegistryKeysAsync(20, 30);
                    await driverInstaller.UninstallINFsAsync(30, 50);
                    await driverInstaller.InstallDriverAsync(targetINFs, 50, 70);
                    // False means winget was missing or the package was not detected. The run
                    // still counts as successful and then opens the Store page.
                    obnenexUWPInstalled = await uwpInstaller.InstallUwpAppAsync(70, 90);
                    await resourceCleaner.ClearResourcesAsync(90, 100);
                    success = true;
                }
                catch (Exception ex)
                {
                    view.LogsBlock.Text += $"Installation failed: {ex.Message}\n";
                    view.LogsBlock.Text += $"Details: {ex.StackTrace}\n";
                    view.LogsScroller.ScrollToBottom();
                }

                // Open Obnenex UWP page once the installation is completed
                if (success && !obnenexUWPInstalled)
                {
                    // If the Store page cannot be opened, the run is reported as failed.
                    success = await Launcher.LaunchUriAsync(new Uri($"ms-windows-store://pdp/?ProductId={uwpId}"));
                    if (!success)
                    {
                        view.LogsBlock.Text += "Unable to open Microsoft Store.";
                    }
                }

                // Captured before the summary replaces the text, so "Save Logs" writes the full
                // run log.
                logs = view.LogsBlock.Text;
                view.InstallBtn.IsEnabled = true;
                view.RebootBtn.Visibility = Visibility.Visible;
                view.LogsBlock.FontSize = 16;
                view.LogsBlock.Foreground = Brushes.Navy;
                // Passing null stops the pulsing animation.
                brush.BeginAnimation(SolidColorBrush.ColorProperty, null);

                if (success)
                {
                    view.ProgressBar.Value = 100;
                    
                    if (obnenexUWPInstalled)
                    {
                        view.LogsBlock.Text = "\n\n\n\n\n\nYou need to restart your computer to complete the installation.\n";
                    }
                    else
                    {
                        view.LogsBlock.Text = "\n\n\n\nFINAL STEP: Download Obnenex from the Microsoft Store.\n\n\nA system restart will be required to complete the installation.\n";
                    }     
                    view.LogsBlock.Text += "Reboot now or click \"OK\" if you plan to restart later.";
                    view.InstallBtn.Content = "OK";
                }
                else
                {
                    view.ProgressBar.Value = 0;
                    view.InstallBtn.Content = "Contact us";
                    // This label turns the second button from reboot into log saving.
                    view.RebootBtn.Content = "Save Logs";
                    view.RebootBtn.Foreground = Brushes.White;
                    view.RebootBtn.Background = Brushes.MediumAquamarine;
                    view.RebootBtn.BorderBrush = Brushes.White;
                    view.LogsBlock.Foreground = Brushes.Red;
                    view.LogsBlock.Text = "\n\n\n\n\nInstallation failed.\n";
                    view.LogsBlock.Text += "Please restart your system and run the tool again.\n";
                    view.LogsBlock.Text += "Or click \"Save Logs\" to collect the logs.\n";
                    view.LogsBlock.Text += "And contact our support team for assistance.";

                }
            }
        }

        public async Task BtnReboot_Click(object sender, EventArgs e)
        {
            if (view.RebootBtn.Content.ToString() == "Save Logs")
            {
                // Disabled after one save. The file in the working directory is overwritten.
                view.RebootBtn.IsEnabled = false;
                File.WriteAllText(Path.Combine(Directory.GetCurrentDirectory(), @"NHLogs.txt"), logs);
            }
            else
            {
                await Task.Run(() =>
                {
                    // /r restarts the machine and /t 0 sets no delay.
                    Process.Start("ShutDown", "/r /t 0");
                });
            }     
        }

        public void OnProgressChanged(int percentage)
        {
            // Events arrive on worker threads, and Invoke runs the update on the UI thread,
            // blocking the caller until it finishes.
            view.Dispatcher.Invoke(() =>
            {
                view.ProgressBar.Value = percentage;
            });
        }

        public void OnLogsGenerated(string message)
        {
            view.Dispatcher.Invoke(() =>
            {
                view.LogsBlock.Text += message + "\n";
                view.LogsScroller.ScrollToBottom();
            });
        }
    }
}
