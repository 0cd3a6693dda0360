using System;
using System.Collections.Generic;
using System.IO;
using System.Configuration.Install;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace GenericObnenexRestoreTool
{
    /// <summary>
    /// Removes and installs driver packages and deletes registry keys. Each public step runs on a
    /// thread-pool thread, so progress and log handlers are called off the WPF UI thread and must
    /// dispatch to it themselves.
    /// </summary>
    internal class DriverInstaller
    {
        [DllImport("Newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool DiInstallDriver(IntPtr hwndParent, string DriverInfPath, int Flags, ref bool NeedReboot);

        [DllImport("Newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool DiUninstallDriver(IntPtr hwndParent, string DriverInfPath, int Flags, ref bool NeedReboot);

        public event ProgressChangedEventHandler DriverInstallProgressChanged;
        public event LogsEventHandler LogsGenerated;

        private readonly string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        private readonly string programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private readonly string driverResourceFolder = "Drivers";
        const int DIIRFLAG_FORCE_INF = 0x00000002;
        const string APO_SWC_ID = @"SWC\VEN_AVOL&AID";
        const string MIRRORING_SWC_ID = @"SWC\VEN_AVOL&IID";
        const string MIRRORING_DEV_ID = "Obnenex_Mirroring";
        const string BTLINK_DEV_ID = "ObnenexBTLink";
        const string XVAD_DEV_ID = "ObnenexXVAD";

        readonly string[] ObnenexCatalogs = {
                    "A-VoluteNh3ApoSwc.cat", "A-VoluteNhApo4Swc.cat", "AVoluteNH3Ext.cat", "NHMirroringInstallerSWC.cat", "Obnenex_Mirroring.cat", "ObnenexBTLink.cat", "ObnenexXVAD.cat"
                };

        public DriverInstaller()
        {
            driverResourceFolder = Path.Combine(programDataDir, "ObnenexRestoreTool", driverResourceFolder);
        }

        private void InstallINF(string infPath)
        {
            LogsGenerated("Installing " + Path.GetFileName(infPath) + "...");
            bool reboot = false;
            // Error 259 is handled as the case where the best driver is already installed, and
            // counts as success. Any other failure throws InstallException, which ends
            // InstallDriverAsync and skips the INFs after this one.
            if (!DiInstallDriver(IntPtr.Zero, infPath, 0, ref reboot))
            {
                // This must be read straight after the call, before another SetLastError P/Invoke
                // can overwrite the saved error.
                int error = Marshal.GetLastWin32Error();
                if (error == 259)
                {
                    LogsGenerated("Best driver has already been installed.");
                    return;
                }
                LogsGenerated($"Failed to install driver. Error Code: {error}");
                throw new InstallException();
            }
        }

        private void UninstallINF(string infPath)
        {
            LogsGenerated($"Uninstalling {infPath}...");
            bool reboot = false;
            // This uninstall is forced. A failure is only logged, so one package that can't be
            // removed does not stop the scan of the other OEM INFs.
            if (!DiUninstallDriver(IntPtr.Zero, infPath, DIIRFLAG_FORCE_INF, ref reboot))
            {
                int error = Marshal.GetLastWin32Error();
                LogsGenerated($"Failed to uninstall driver. Error Code: {error}");
                LogsGenerated("Overwrite the installed driver later.");
            }
        }

        private void RemoveRegistryKeys(RegistryKey field, String key)
        {
            // Passing false makes a missing key a no-op instead of an ArgumentException, so the
            // fixed key lists below can run on any machine.
            field.DeleteSubKeyTree(key, false);
        }

        public async Task DeleteObnenexRegistryKeysAsync(int phaseStart, int phaseEnd)
        {
            LogsGenerated("Delete Obnenex registered keys...");
            var cts = new CancellationTokenSource();
            // All keys are deleted in one worker thread. Any exception other than a missing key,
            // such as denied write access to HKLM, surfaces at the await and skips every key after
            // it.
            await Task.Run(() =>
            {
                DriverInstallProgressChanged(phaseStart);
                // LOCAL_MACHINE
                RemoveRegistryKeys(Registry.LocalMachine, @"SOFTWARE\Obnenex\A-Volute.Obnenex");
                RemoveRegistryKeys(Registry.LocalMachine, @"SOFTWARE\Obnenex\Mirroring");
                RemoveRegistryKeys(Registry.LocalMachine, @"SOFTWARE\Obnenex\Obnenex3");
                RemoveRegistryKeys(Registry.LocalMachine, @"SOFTWARE\Obnenex\ObnenexAPO4");
                RemoveRegistryKeys(Registry.LocalMachine, @"SOFTWARE\Obnenex\ObnenexV3");
                RemoveRegistryKeys(Registry.LocalMachine, @"SOFTWARE\A-Volute\Obnenex");

                // CURRENT_USER
                RemoveRegistryKeys(Registry.CurrentUser, @"SOFTWARE\A-Volute\Obnenex");
                RemoveRegistryKeys(Registry.CurrentUser, @"SOFTWARE\A-Volute\NhNotifSys");
                RemoveRegistryKeys(Registry.CurrentUser, @"SOFTWARE\Obnenex\A-Volute.Obnenex");

                // CLASSES_ROOT
                RemoveRegistryKeys(Registry.ClassesRoot, @"AudioEngine\AudioProcessingObjects\{670173E1-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"AudioEngine\AudioProcessingObjects\{670173E2-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"AudioEngine\AudioProcessingObjects\{670173E3-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"AudioEngine\AudioProcessingObjects\{670173E4-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"AudioEngine\AudioProcessingObjects\{670173F4-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"AudioEngine\AudioProcessingObjects\{670173E5-78CF-11E5-A837-0800200C9A66}");

                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{670173E1-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{670173E2-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{670173E3-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{670173E4-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{670173F4-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{670173E5-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{7e4ef2c1-2862-11e9-b56e-0800200c9a66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{b64ac411-2862-11e9-b56e-0800200c9a66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{cdf28580-2862-11e9-b56e-0800200c9a66}");
                DriverInstallProgressChanged(phaseEnd);
            }, cts.Token);

        }

        public async Task UninstallINFsAsync(int phaseStart, int phaseEnd)
        {
            // Progress is reported before each file. With phaseStart 20, phaseEnd 40 and 4 OEM
            // INFs, it reports 20, 25, 30, 35; phaseEnd itself is never reported here. With no
            // INFs the loop never runs, so total is never a zero divisor.
            int phaseDuration = phaseEnd - phaseStart;
            LogsGenerated("Getting installed oem drivers...");
            var cts = new CancellationTokenSource();
            List<string> oemInfPaths = await Task.Run(() =>
            {
                var list = new List<string>();
                var searchDirectory = Path.Combine(winDir, "INF");
                var searchPattern = "oem*.inf";
                return Directory.EnumerateFiles(searchDirectory, searchPattern).ToList();
            }, cts.Token);

            await Task.Run(() =>
            {
                int count = 0;
                int total = oemInfPaths.Count;
                foreach (var oemInfPath in oemInfPaths)
                {
                    int progressPercentage = (count * 100) / total;
                    if (progressPercentage > 100) progressPercentage = 100;
                    int realProgress = phaseStart + (progressPercentage * phaseDuration) / 100;
                    DriverInstallProgressChanged(realProgress);
                    count++;
                    var allLines = File.ReadAllLines(oemInfPath);
                    // Only the first line containing "CatalogFile" is used. If there is none the
                    // result is null, and the INF counts as non-Obnenex.
                    var catalogStr = Array.Find(allLines, (line) => { return line.Contains("CatalogFile"); });
                    // This is a case-insensitive substring match, so any catalog line that names
                    // an entry of ObnenexCatalogs qualifies.
                    bool isObnenexCatalog = ObnenexCatalogs.Any(fileName => catalogStr != null && catalogStr.IndexOf(fileName, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (isObnenexCatalog)
                    {
                        LogsGenerated("Found " + oemInfPath + " (" + catalogStr + ")");
                        UninstallINF(oemInfPath);
                    }
                }
            }, cts.Token);
        }

        public async Task InstallDriverAsync(INFLoader targetINFs, int phaseStart, int phaseEnd)
        {
            int phaseDuration = phaseEnd - phaseStart;
            // The list order is the install order: the extension INF first, then the
            // APO-generation folder, then the optional component folders.
            List<string> infFiles = targetINFs.GetINFsToBeInstalled();
            var cts = new CancellationTokenSource();
            await Task.Run(() =>
            {
                int count = 0;
                foreach (var infFile in infFiles)
                {
                    // Progress is reported before each install: 5 INFs over 60..80 give 60, 64,
                    // 68, 72, 76. An empty list reports nothing.
                    int progressPercentage = (count * 100) / infFiles.Count;
                    if (progressPercentage > 100) progressPercentage = 100;
                    int realProgress = phaseStart + (progressPercentage * phaseDuration) / 100;
                    DriverInstallProgressChanged(realProgress);
                    count++;
                    InstallINF(infFile);
                }
            }, cts.Token);
        }

        protected virtual void OnDriverInstallProgressChanged(int percentage)
        {
            DriverInstallProgressChanged?.Invoke(percentage);
        }

        protected virtual void OnLogsGenerated(string message)
        {
            LogsGenerated?.Invoke(message);
        }

        public delegate void ProgressChangedEventHandler(int percentage);
        public delegate void LogsEventHandler(string message);
    }
}
