using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace GenericObnenexRestoreTool
{
    /// <summary>
    /// Removes and reinstalls the store app. Both events may be raised on worker or Windows Runtime
    /// threads, so subscribers must marshal to the UI themselves.
    /// </summary>
    internal class UWPInstaller
    {
        public delegate void ProgressChangedEventHandler(int percentage);
        public event ProgressChangedEventHandler UWPInstallProgressChanged;

        public delegate void LogsEventHandler(string message);
        public event LogsEventHandler LogsGenerated;

        private readonly string localAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Package family name used for provisioning. The lookups below match install paths only on
        /// the part of this name up to the underscore.
        /// </summary>
        private readonly string appFamilyName = "MisaLin.Obnenex_w2gh52qy24etm";
        /// <summary>
        /// Store product ID passed to winget. Controller keeps its own copy for the Store link, and
        /// the two must stay equal.
        /// </summary>
        private readonly string uwpId = "9N36PPMP8S23";
        private string wingetInstallLogs = "";

        public UWPInstaller()
        {

        }

        private List<string> GetProvisionedObnenexUWPPackageName()
        {
            List<string> packageNames = new List<string>();

            foreach (Package package in new PackageManager().FindProvisionedPackages())
            {
                if (package.EffectivePath.Contains("MisaLin.Obnenex_"))
                {
                    string packageName = package.EffectivePath.Split('\\')[package.EffectivePath.Split('\\').Length - 1];
                    LogsGenerated?.Invoke("Provisioned Obnenex package found: " + packageName);
                    packageNames.Add(packageName);
                }
            }

            return packageNames;
        }

        private List<string> GetCurrentUserObnenexUWPPackageName()
        {
            List<string> packageNames = new List<string>();

            foreach (Package package in new PackageManager().FindPackagesForUser(""))
            {
                if (package.EffectivePath.Contains("MisaLin.Obnenex_"))
                {
                    string packageName = package.EffectivePath.Split('\\')[package.EffectivePath.Split('\\').Length - 1];
                    LogsGenerated?.Invoke("Obnenex package installed for current user found: " + packageName);
                    packageNames.Add(packageName);
                }
            }

            return packageNames;
        }

        private void WingetDataReceived(object sender, DataReceivedEventArgs e)
        {
            string data = e.Data;
            // Null marks the end of a redirected stream, and empty lines are dropped as well. Kept
            // lines are buffered so the whole output can be dumped if the install is not detected.
            if (!string.IsNullOrEmpty(data))
            {
                wingetInstallLogs += data + "\n";
                if (data.Contains("0x8a15005e"))
                {
                    LogsGenerated?.Invoke("The connection to the Microsoft Store didn't match the Microsoft Store certificate hash.");
                }
            }
        }

        /// <summary>
        /// The range is split in halves, one for each removal loop. With (0, 20) each half is 10
        /// points, so 50% of a removal reports 5 in the first loop and 15 in the second. A failed
        /// removal propagates and skips the rest.
        /// </summary>
        public async Task UninstallUwpAppAsync(int phaseStart, int phaseEnd)
        {
            int phaseDuration = phaseEnd - phaseStart;
            List<string> provisionedObnenexPackageNames = GetProvisionedObnenexUWPPackageName();
            var cts = new CancellationTokenSource();
            PackageManager packageManager = new PackageManager();

            if (provisionedObnenexPackageNames.Count > 0)
            {
                LogsGenerated?.Invoke("Remove existed provisioned UWP...");

                foreach (string provisionedObnenexPackageName in provisionedObnenexPackageNames)
                {
                    LogsGenerated?.Invoke("RemovePackageAsync: " + provisionedObnenexPackageName + "...");
                    var deploymentOperation = packageManager.RemovePackageAsync(provisionedObnenexPackageName, RemovalOptions.RemoveForAllUsers);
                    deploymentOperation.Progress = (sender, progress) =>
                    {
                        // Integer division means an odd duration loses a point, e.g. 15 gives
                        // halves of 7.
                        int percentage = phaseStart + (int)(progress.percentage * (phaseDuration / 2) / 100);
                        UWPInstallProgressChanged?.Invoke(percentage);
                    };

                    await deploymentOperation.AsTask(cts.Token);
                }
            }

            // User installed UWP apps
            if (GetCurrentUserObnenexUWPPackageName().Count > 0)
            {
                LogsGenerated?.Invoke("Remove existed Obnenex UWP for current user...");

                foreach (string deletedPackageFullName in provisionedObnenexPackageNames)
                {
                    LogsGenerated?.Invoke("RemovePackageAsync: " + deletedPackageFullName + "...");
                    var deploymentOperation = packageManager.RemovePackageAsync(deletedPackageFullName, RemovalOptions.RemoveForAllUsers);
                    deploymentOperation.Progress = (sender, progress) =>
                    {
                        int percentage = phaseStart + phaseDuration / 2 + (int)(progress.percentage * (phaseDuration / 2) / 100);
                        UWPInstallProgressChanged?.Invoke(percentage);
                    };

                    await deploymentOperation.AsTask(cts.Token);
                }
            }
        }

        /// <summary>
        /// Returns false without throwing when winget is absent or the package is not found
        /// afterwards, and the caller then opens the Store page. A provisioning failure propagates
        /// from the await.
        /// </summary>
        public async Task<bool> InstallUwpAppAsync(int phaseStart, int phaseEnd)
        {
            int phaseDuration = phaseEnd - phaseStart;
            string wingetPath = Path.Combine(localAppDataDir, @"Microsoft\WindowsApps\winget.exe");

            if (!File.Exists(wingetPath))
            {
                LogsGenerated?.Invoke("Winget not found. User should download the UWP from store manually.");
                return false;
            }

            var cts = new CancellationTokenSource();
            PackageManager packageManager = new PackageManager();

            // Runs on a worker thread so the blocking WaitForExit does not freeze the UI.
            if (!await Task.Run(() =>
            {
                // Install UWP Package for the current user
                var startInfo = new ProcessStartInfo
                {
                    FileName = wingetPath,
                    Arguments = $"install --id {uwpId} --accept-source-agreements --accept-package-agreements",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                Process process = new Process
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true
                };

                process.OutputDataReceived += WingetDataReceived;
                process.ErrorDataReceived += WingetDataReceived;

                LogsGenerated?.Invoke("Installing Obnenex from Microsoft Store...");
                process.Start();
                // Asynchronous reads start after Start and keep both pipes drained, so winget
                // cannot stall on a full buffer.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The untimed wait also waits for the redirected streams to end, so
                // wingetInstallLogs is complete before it is printed.
                process.WaitForExit();

                // Success is judged by whether the package now exists for this user, not by
                // winget's exit code.
                if (GetCurrentUserObnenexUWPPackageName().Count < 1)
                {
                    LogsGenerated?.Invoke("Winget installing failed. Printing all winget logs...");
                    LogsGenerated?.Invoke(wingetInstallLogs);
                    return false;
                }
                else
                {
                    LogsGenerated?.Invoke("Installing Obnenex from Microsoft Store Success.");
                    int percentage = phaseStart + phaseDuration / 2;
                    UWPInstallProgressChanged?.Invoke(percentage);
                    return true;
                }
            }, cts.Token)) return false;

            // Reached only after the current-user install was confirmed. Provisioning fills the
            // second half of the range, e.g. (70, 90) moves from 80 to 90.
            LogsGenerated?.Invoke("Provisioning the package...");

            // Provision the package for all users
            var deploymentOperation = packageManager.ProvisionPackageForAllUsersAsync(appFamilyName);
            
            deploymentOperation.Progress = (sender, progress) =>
            {
                try
                {
                    int percentage = phaseStart + phaseDuration / 2 + (int)(progress.percentage * (phaseDuration / 2) / 100);
                    UWPInstallProgressChanged?.Invoke(percentage);
                }
                catch (Exception e)
                {
                    LogsGenerated?.Invoke("Provisioning failed. Continue the process since the installation has been completed for current user.");
                    LogsGenerated?.Invoke(e.Message);
                }
            };
            await deploymentOperation.AsTask(cts.Token);

            return true;
        }


        protected virtual void OnUWPInstallProgressChanged(int percentage)
        {
            UWPInstallProgressChanged?.Invoke(percentage);
        }

        protected virtual void OnLogsGenerated(string message)
        {
            LogsGenerated?.Invoke(message);
        }
    }
}
