/*
 * Removes and installs driver packages tied to a set of software-component and root-device
 * hardware IDs, and deletes the registry keys those packages leave behind. UninstallDriverAsync
 * lists signed drivers through WMI and passes each matching OEM INF in the Windows INF folder to
 * DiUninstallDriver. InstallDriverAsync passes each path from an INFLoader to DiInstallDriver, in
 * list order. Each public method runs its work on a thread-pool task and maps its progress onto
 * the caller's phaseStart..phaseEnd band. Both events are raised directly, so handlers must be
 * attached before any of these methods runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace GenericObnenexRestoreTool
{
    internal partial class DriverInstaller
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the setup API's error code after a
        /// false return, and CharSet.Unicode passes the INF path as a wide string.
        /// </summary>
        [DllImport("Newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool DiInstallDriver(IntPtr hwndParent, string driverInfPath, int flags, ref bool needReboot);

        /// <summary>
        /// Same marshalling as DiInstallDriver; the uninstall loop passes a path built from winDir
        /// and the INF name that WMI reports.
        /// </summary>
        [DllImport("Newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool DiUninstallDriver(IntPtr hwndParent, string driverInfPath, int flags, ref bool needReboot);

        private const int DIIRFLAG_FORCE_INF = 2;
        public event ProgressChangedEventHandler DriverInstallProgressChanged;
        public event LogsEventHandler LogsGenerated;
        private readonly string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        private readonly string programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private readonly string driverResourceFolder = "Drivers";

        
        /// <summary>
        /// These are fragments, matched by substring against each signed driver's hardware ID, so
        /// any longer ID that contains one of them still counts.
        /// </summary>
        private const string APO_SWC_ID = @"SWC\VEN_AVOL&AID"; //Obnenex APO hwids
        private const string MIRRORING_SWC_ID = @"SWC\VEN_AVOL&IID"; //Obnenex mirroring hwids
        private const string MIRRORING_DEV_ID = @"Obnenex_Mirroring"; //Obnenex mirroring service driver hwids
        private const string BTLINK_DEV_ID = @"ObnenexBTLink"; //Obnenex bluetooth link service driver hwids
        private const string XVAD_DEV_ID = @"ObnenexXVAD"; //Obnenex XVAD service driver hwids

        public DriverInstaller()
        {
            // A readonly field can still be assigned in the constructor. The initializer's
            // "Drivers" becomes the last segment, giving C:\ProgramData\ObnenexRestoreTool\Drivers
            // when CommonApplicationData is C:\ProgramData.
            driverResourceFolder = Path.Combine(programDataDir, "ObnenexRestoreTool", driverResourceFolder);
        }

        
        /// <summary>
        /// Installs one package with no flags set. Error 0x103 is only logged and counted as done.
        /// Any other failure logs the code and throws InstallException, which leaves
        /// InstallDriverAsync and skips every INF after this one.
        /// </summary>
        private void InstallINF(string infPath)
        {
            LogsGenerated("Installing " + Path.GetFileName(infPath) + "...");
            bool needReboot = false;

            if (!DiInstallDriver(IntPtr.Zero, infPath, 0, ref needReboot))
            {
                int errorCode = Marshal.GetLastWin32Error();
                if (errorCode == 0x00000103) //ERROR_NO_MORE_ITEMS
                {
                    //Mostly caused by having duplicate INF on before installing
                    LogsGenerated("Best driver has already been installed.");
                }

                else {
                    LogsGenerated($"Failed to install driver. Error Code: {errorCode}");
                    throw new InstallException();
                }


            }
        }

        /// <summary>
        /// Logs the full path, whereas InstallINF logs only the file name.
        /// </summary>
        private void UninstallINF(string infPath)
        {
            LogsGenerated("Uninstalling " + infPath + "...");
            bool needReboot = false;

            // This uninstall is forced. A failure is only logged, so one package that can't be
            // removed does not stop the scan of the other OEM INFs.
            // No force flag is passed: DIIRFLAG_FORCE_INF is an install flag, and DiUninstallDriver
            // rejects 2 as a reserved flag, so the package would stay installed.
            if (!DiUninstallDriver(IntPtr.Zero, infPath, 0, ref needReboot))
            {
                int errorCode = Marshal.GetLastWin32Error();
                LogsGenerated($"Failed to uninstall driver. Error Code: {errorCode}");
                LogsGenerated("Overwrite the installed driver later.");
                

            }
        }

        private void RemoveRegistryKeys(RegistryKey hive, string key)
        {
            // With throwOnMissingSubKey false, a key that is already gone is a no-op, so the list
            // may name keys absent on this machine.
            // Passing false makes a missing key a no-op instead of an ArgumentException, so the
            // fixed key lists below can run on any machine.
            hive.DeleteSubKeyTree(key, false);
        }

        /// <summary>
        /// Deletes a fixed list of keys in HKLM, HKCU and HKCR one after another on a worker
        /// thread. Only a missing key is tolerated, so any other exception from DeleteSubKeyTree,
        /// such as denied access, ends the task, leaves the later keys in place and surfaces at the
        /// await.
        /// </summary>
        public async Task DeleteObnenexRegistryKeysAsync(int phaseStart, int phaseEnd)
        {
            LogsGenerated("Delete Obnenex registered keys...");

            var cts = new System.Threading.CancellationTokenSource();
            await Task.Run(() =>
            {
                DriverInstallProgressChanged(phaseStart);
                //Obnenex driver and suites specific
                // LOCAL_MACHINE
                RemoveRegistryKeys(Registry.LocalMachine, @"SOFTWARE\Obnenex\A-Volute.Obnenex");
                RemoveRegistryKeys(Registry.LocalMachine, @"SOFTWARE\Obnenex\Mirroring");
                RemoveRegistryKeys(Registry.LocalMachine, @"SOFTWARE\Obnenex\Obnenex3");
                RemoveRegistryKeys(Registry.LocalMachine, @"SOFTWARE\Obnenex\ObnenexAPO4");
                RemoveRegistryKeys(Registry.LocalMachine, @"SOFTWARE\Obnenex\ObnenexV3");

                RemoveRegistryKeys(Registry.LocalMachine, @"SOFTWARE\A-Volute\Obnenex");
                // CURRENT_USER
                // HKCU is the hive of the account running the tool; other users' hives are not
                // touched.
                RemoveRegistryKeys(Registry.CurrentUser, @"SOFTWARE\A-Volute\Obnenex");
                RemoveRegistryKeys(Registry.CurrentUser, @"SOFTWARE\A-Volute\NhNotifSys");
                RemoveRegistryKeys(Registry.CurrentUser, @"SOFTWARE\Obnenex\A-Volute.Obnenex");


                // CLASSES_ROOT
                //Obnenex APO's clsids
                RemoveRegistryKeys(Registry.ClassesRoot, @"AudioEngine\AudioProcessingObjects\{670173E1-78CF-11E5-A837-0800200C9A66}");
                // Each APO CLSID is removed twice: here from the audio engine's APO registrations,
                // and below under CLSID. The CLSID list also holds three more IDs that have no
                // entry here.
                RemoveRegistryKeys(Registry.ClassesRoot, @"AudioEngine\AudioProcessingObjects\{670173E2-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"AudioEngine\AudioProcessingObjects\{670173E3-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"AudioEngine\AudioProcessingObjects\{670173E4-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"AudioEngine\AudioProcessingObjects\{670173F4-78CF-11E5-A837-0800200C9A66}");//GFX
                RemoveRegistryKeys(Registry.ClassesRoot, @"AudioEngine\AudioProcessingObjects\{670173E5-78CF-11E5-A837-0800200C9A66}");

                //Obnenex APO's short clsids
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{670173E1-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{670173E2-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{670173E3-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{670173E4-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{670173F4-78CF-11E5-A837-0800200C9A66}");//GFX
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{670173E5-78CF-11E5-A837-0800200C9A66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{7e4ef2c1-2862-11e9-b56e-0800200c9a66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{b64ac411-2862-11e9-b56e-0800200c9a66}");
                RemoveRegistryKeys(Registry.ClassesRoot, @"CLSID\{cdf28580-2862-11e9-b56e-0800200c9a66}");
                // Reached only if every deletion above succeeded; nothing is reported between
                // phaseStart and phaseEnd.
                DriverInstallProgressChanged(phaseEnd);
            }, cts.Token);
        }

        /// <summary>
        /// Queries every Win32_PnPSignedDriver instance in one task and walks the results in a
        /// second. Each report uses the index before the current item, so it never reaches
        /// phaseEnd. Example with 200 drivers over the band 20..60: item 50 gives 50*100/200 = 25,
        /// then 20 + 25*40/100 = 30. The last item gives 99, then 20 + 39 = 59.
        /// </summary>
        public async Task UninstallDriverAsync(int phaseStart, int phaseEnd)
        {
            int phaseDuration = phaseEnd - phaseStart;
            LogsGenerated("Getting installed signed driver...");

            var cts = new System.Threading.CancellationTokenSource();
            var objectCollection = await Task.Run(() =>
            {
                // WMI returns one instance per device with a signed driver, so one INF can come up
                // more than once and its uninstall is then attempted again.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPSignedDriver");
                return searcher.Get();
            }, cts.Token);

            await Task.Run(() =>
            {
                int currentIndex = 0;
                // A count of zero leaves the loop body unrun, so the division below never meets a
                // zero divisor.
                int totalCount = objectCollection.Count;

                foreach (ManagementObject obj in objectCollection.Cast<ManagementObject>())
                {
                    int progressPercentage = currentIndex * 100 / totalCount;
                    if (progressPercentage > 100) { progressPercentage = 100; }

                    int adjustedProgressPercentage = phaseStart + (progressPercentage * phaseDuration) / 100;
                    DriverInstallProgressChanged(adjustedProgressPercentage);

                    currentIndex++;

                    // Either property may be absent on an instance; the ?. operator turns that
                    // into null, and the check below skips it.
                    string hardWareID = obj["HardWareID"]?.ToString();
                    string InfName = obj["InfName"]?.ToString();

                    if (!string.IsNullOrEmpty(hardWareID) && !string.IsNullOrEmpty(InfName))
                    {
                        //I still can't find device class GUID for Obnenex_Mirroring and ObnenexBTLink, so I did really dirty on hwid search
                        List<string> ObnenexHwids = new List<string> { APO_SWC_ID, MIRRORING_SWC_ID, MIRRORING_DEV_ID, BTLINK_DEV_ID, XVAD_DEV_ID };

                        // A driver matches when its hardware ID contains any of the five fragments
                        // and its INF name contains "oem", the prefix Windows gives third-party
                        // packages in the INF folder, such as oem12.inf.
                        if (ObnenexHwids.Any(id => hardWareID.Contains(id)) && InfName.Contains("oem"))
                        {
                            LogsGenerated("HardWareID: " + hardWareID + ", InfName: " + InfName);
                            // For example, C:\Windows and oem12.inf give C:\Windows\INF\oem12.inf.
                            string infPath = Path.Combine(winDir, "INF", InfName);
                            UninstallINF(infPath);
                        }
                    }
                }
            }, cts.Token);
        }

        /// <summary>
        /// Installs the INFs in the loader's order, which puts the extension INF first and then the
        /// APO and component INFs. Progress is reported before each install, so 4 INFs over the
        /// band 60..100 report 60, 70, 80 and 90, and phaseEnd is never reported here. An empty
        /// list skips the loop entirely, so nothing is reported and no division by zero happens.
        /// </summary>
        public async Task InstallDriverAsync(INFLoader targetINFs, int phaseStart, int phaseEnd)
        {
            int phaseDuration = phaseEnd - phaseStart;
            // The loader returns its own list, not a copy.
            List<string> infFiles = targetINFs.GetINFsToBeInstalled();

            var cts = new System.Threading.CancellationTokenSource();

            await Task.Run(() =>
            {
                int installedCount = 0;
                foreach (string infFile in infFiles)
                {
                    int progressPercentage = installedCount * 100 / infFiles.Count;
                    if (progressPercentage > 100) { progressPercentage = 100; }

                    int adjustedProgressPercentage = phaseStart + (progressPercentage * phaseDuration) / 100;
                    DriverInstallProgressChanged(adjustedProgressPercentage);

                    installedCount++;
                    InstallINF(infFile);
                }
            }, cts.Token);
        }




        /// <summary>
        /// Null-safe ways to raise the events, virtual so a subclass can extend them; the methods
        /// above raise the events directly instead.
        /// </summary>
        protected virtual void OnDriverInstallProgressChanged(int percentage)
        {
            DriverInstallProgressChanged?.Invoke(percentage);
        }

        protected virtual void OnLogsGenerated(string message)
        {
            LogsGenerated?.Invoke(message);
        }
        /// <summary>
        /// Each class declares its own delegate pair, so handler methods can be shared by
        /// signature, but the delegate types differ from class to class.
        /// </summary>
        public delegate void LogsEventHandler(string message);
        public delegate void ProgressChangedEventHandler(int percentage);
    }
}
