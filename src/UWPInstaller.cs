using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;


namespace GenericObnenexRestoreTool {
    #region UWPInstaller
    /// <summary>
    /// Removes and reinstalls the store app. Every progress value it raises is an absolute position
    /// on the 0..100 bar, computed from the phaseStart/phaseEnd slice the caller passes in. Events
    /// are raised from worker and WinRT callback threads, so subscribers must marshal to the UI
    /// thread.
    /// </summary>
    internal class UWPInstaller {

        // Define a custom delegate for progress changes
        public delegate void LogsEventHandler(string message);

        // Define a custom delegate for activity page used to modified the progress bar
        public delegate void ProgressChangedEventHandler(int percentage);

        // Define an event based on the custom delegate
        public event ProgressChangedEventHandler UWPInstallProgressChanged;

        // Define an event based on the custom delegate
        public event LogsEventHandler LogsGenerated;


        // OS Local App Data Directory Path
        private readonly string localAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Obnenex UWP FamilyName
        /// <summary>
        /// Package family name used for provisioning. The lookups below match install paths only on
        /// the part of this name up to the underscore.
        /// </summary>
        private readonly string appFamilyName = "MisaLin.Obnenex_w2gh52qy24etm";


        // Obnenex Product ID
        /// <summary>
        /// Store product ID passed to winget. Controller keeps its own copy for the Store link, and
        /// the two must stay equal.
        /// </summary>
        private readonly string uwpId = "9N36PPMP8S23";


        // Winget install logs
        private string wingetInstallLogs = "";

        // Guards wingetInstallLogs: stdout and stderr lines arrive on separate threads.
        private readonly object wingetInstallLogsLock = new object();


        public UWPInstaller() { }


        /// <summary>
        /// Get Obnenex UWP that provisioned for all users.
        /// Obnenex UWP that contains copied installation package.
        /// </summary>
        /// <returns></returns>
        private List<string> GetProvisionedObnenexUWPPackageName() {
            var packagePathList = new List<string>();

            var packageManager = new PackageManager();
            IEnumerable<Package> provisionedPackages = packageManager.FindProvisionedPackages();

            // Find Obnenex apps installed for all users.
            foreach (var package in provisionedPackages) {
                // This is a substring test on the install path, so every package whose path
                // contains the prefix is collected. The list is empty, never null, when nothing
                // matches.
                if (package.EffectivePath.Contains("MisaLin.Obnenex_")) {

                    // Get the folder name of UWP.
                    var packagePath = package.EffectivePath.Split('\\').Last();

                    LogsGenerated("Provisioned Obnenex package found: " + packagePath);

                    packagePathList.Add(packagePath);
                }
            }

            return packagePathList;
        }


        // Get Obnenex UWP that installed for current user only
        private List<string> GetCurrentUserObnenexUWPPackageName() {
            var packagePathList = new List<string>();

            var packageManager = new PackageManager();
            IEnumerable<Package> currentUserPackages = packageManager.FindPackagesForUser(string.Empty);

            // Find Obnenex apps installed for current user.
            foreach (var package in currentUserPackages) {
                if (package.EffectivePath.Contains("MisaLin.Obnenex_")) {

                    // Get the folder name of UWP.
                    var packagePath = package.EffectivePath.Split('\\').Last();

                    LogsGenerated("Obnenex package installed for current user found: " + packagePath);

                    packagePathList.Add(packagePath);
                }
            }

            return packagePathList;
        }


        // Get winget install logs
        private void WingetDataReceived(object sender, DataReceivedEventArgs e) {
            var eData = e.Data;
            // Null Data marks the end of a stream, and empty lines are skipped. Stdout and stderr
            // both feed this handler, so their lines interleave in arrival order. The text is
            // printed only when the install check fails.
            if (!String.IsNullOrEmpty(eData)) {
                lock (wingetInstallLogsLock) {
                    wingetInstallLogs = wingetInstallLogs + eData + "\n";
                }

                if (eData.Contains("0x8a15005e")) {
                    LogsGenerated("The connection to the Microsoft Store didn't match the Microsoft Store certificate hash.");
                }
            }

        }



        /// <summary>
        /// Uninstall the Obnenex UWP for current user and all users.
        /// The range is split in halves, one for each removal loop. With (0, 20) each half is 10
        /// points, so 50% of a removal reports 5 in the first loop and 15 in the second. A failed
        /// removal propagates and skips the rest.
        /// </summary>
        /// <returns></returns>
        public async Task UninstallUwpAppAsync(int phaseStart, int phaseEnd) {
            // Each removal loop gets half of the slice. For 20..30 the duration is 10 and each
            // half is 5. Integer division drops the remainder of an odd duration.
            var phaseDuration = phaseEnd - phaseStart;

            var provisionedObnenexPackageNames = GetProvisionedObnenexUWPPackageName();

            var cts = new System.Threading.CancellationTokenSource();
            var packageManager = new PackageManager();

            if (provisionedObnenexPackageNames.Count > 0) {
                LogsGenerated("Remove existed provisioned UWP...");

                foreach (var packageName in provisionedObnenexPackageNames) {
                    LogsGenerated("RemovePackageAsync: " + packageName + "...");
                    var removeProgress = packageManager.RemovePackageAsync(packageName, RemovalOptions.RemoveForAllUsers);

                    removeProgress.Progress = (sender, progress) => {
                        // Multiplying before dividing by 100 keeps each step visible. In 20..30,
                        // 60% gives 20 + 60*5/100 = 23. Dividing first would round every value
                        // below 100% down to zero.
                        // Integer division means an odd duration loses a point, e.g. 15 gives
                        // halves of 7.
                        var uwpPercentage = phaseStart + (int)progress.percentage * (phaseDuration / 2) / 100;

                        UWPInstallProgressChanged(uwpPercentage);
                    };

                    // Removals run one at a time. A failed removal faults the awaited task, and
                    // the remaining packages are not attempted.
                    await removeProgress.AsTask(cts.Token);
                }
            }


            // User installed UWP apps
            if (GetCurrentUserObnenexUWPPackageName().Count > 0) {
                LogsGenerated("Remove existed Obnenex UWP for current user...");

                // Get removed Obnenex UWP name. Same name will be used if install again.
                // The names are the current user's own, which need not be provisioned.
                foreach (var packageName in GetCurrentUserObnenexUWPPackageName()) {
                    LogsGenerated("RemovePackageAsync: " + packageName + "...");
                    var removeProgress = packageManager.RemovePackageAsync(packageName, RemovalOptions.RemoveForAllUsers);

                    removeProgress.Progress = (sender, progress) => {
                        // The second half starts at the midpoint. In 20..30, 60% gives 20 + 5 + 3
                        // = 28.
                        var uwpPercentage = phaseStart + phaseDuration / 2 + (int)progress.percentage * (phaseDuration / 2) / 100;

                        UWPInstallProgressChanged(uwpPercentage);
                    };

                    await removeProgress.AsTask(cts.Token);
                }
            }
        }




        /// <summary>
        /// Installs the Obnenex UWP.
        /// Download it from the Microsoft Store if it doesn't exist. 
        /// Returns false without throwing when winget is absent or the package is not found
        /// afterwards, and the caller then opens the Store page. A provisioning failure propagates
        /// from the await.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> InstallUwpAppAsync(int phaseStart, int phaseEnd) {
            var phaseDuration = phaseEnd - phaseStart;

            var wingetPath = Path.Combine(localAppDataDir, @"Microsoft\WindowsApps\winget.exe");
            // Without winget this returns false, and the caller then opens the store page for a
            // manual download.
            if (!File.Exists(wingetPath)) {
                LogsGenerated("Winget not found. User should download the UWP from store manually.");
                return false;
            }

            var cts = new System.Threading.CancellationTokenSource();
            var packageManager = new PackageManager();


            // Run winget commands in a new thread, the progress bar may freeze but will run smoothly when Obnenex is downloading.
            // Runs on a worker thread so the blocking WaitForExit does not freeze the UI.
            if (!await Task.Run(() => {

                // Win 10 may fail the installation if error code 0x8a15005e occurs.
                // Install by using winget instead.
                // Install UWP Package for the current user
                var psi = new ProcessStartInfo {
                    FileName = wingetPath,
                    Arguments = "install --id " + uwpId + " --accept-source-agreements --accept-package-agreements",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                var process = new Process() {
                    StartInfo = psi,
                    EnableRaisingEvents = true
                };

                process.OutputDataReceived += WingetDataReceived;
                process.ErrorDataReceived += WingetDataReceived;

                LogsGenerated("Installing Obnenex from Microsoft Store...");
                // Reading must begin after Start. WaitForExit without a timeout also waits for
                // both redirected streams to drain, so wingetInstallLogs is complete before it is
                // printed.
                // Asynchronous reads start after Start and keep both pipes drained, so winget
                // cannot stall on a full buffer.
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                process.WaitForExit();
                process.Dispose();

                // Check Obnenex UWP exists
                // Success is judged by whether the package now exists for this user, not by
                // winget's exit code.
                if (GetCurrentUserObnenexUWPPackageName().Count < 1) {
                    LogsGenerated("Winget installing failed. Printing all winget logs...");
                    LogsGenerated(wingetInstallLogs);
                    return false;
                }

                LogsGenerated("Installing Obnenex from Microsoft Store Success.");

                // winget gives no percentage here, so the bar jumps straight to the midpoint, e.g.
                // 70 + 20/2 = 80 for 70..90.
                var uwpPercentage = phaseStart + phaseDuration / 2;
                UWPInstallProgressChanged(uwpPercentage);

                return true;

            }, cts.Token)) {

                // Download Failed
                return false;

            } else {

                // Download succeeded.
                // Reached only after the current-user install was confirmed. Provisioning fills the
                // second half of the range, e.g. (70, 90) moves from 80 to 90.
                // Provision The App For All Users

                LogsGenerated("Provisioning the package...");

                // Provisioning by family name runs only after the current-user install was
                // confirmed. If the operation fails, the awaited task throws to the caller.
                var provisionProgress = packageManager.ProvisionPackageForAllUsersAsync(appFamilyName);

                provisionProgress.Progress = (sender, progress) => {

                    try {
                        // For 70..90, 50% provisioning gives 70 + 10 + 50*10/100 = 85.
                        var uwpPercentage = phaseStart + phaseDuration / 2 + (int)progress.percentage * (phaseDuration / 2) / 100;

                        UWPInstallProgressChanged(uwpPercentage);
                    } catch (Exception ex) {

                        // The installation is completed for the current user.
                        // Thus, we can still run the step even it failed.

                        LogsGenerated("Provisioning failed. Continue the process since the installation has been completed for current user.");

                        LogsGenerated(ex.Message);
                    }
                };

                await provisionProgress.AsTask(cts.Token);

                return true;
            }

        }


        // Define methods to raise events
        protected virtual void OnUWPInstallProgressChanged(int percentage) {
            // The null-conditional lets these run with no subscriber.
            UWPInstallProgressChanged?.Invoke(percentage);
        }

        protected virtual void OnLogsGenerated(string message) {
            LogsGenerated?.Invoke(message);
        }

    }
    #endregion

}
