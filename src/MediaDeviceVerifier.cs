/*
 * Finds the bundled extension INF that fits a render device on this machine and turns it into an
 * INFLoader. GetGetMatchedExtInfAsync reads every Win32_PnPEntity and keeps those whose ClassGuid
 * equals multimediaGUID. It compares each of their hardware IDs with the device field of the
 * %Device.ExtensionDesc% lines in every *Ext.inf under Drivers. The first match wins, and its
 * parent folder must be APO3 or APO4. Events are raised directly, so handlers must be attached
 * first.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace GenericObnenexRestoreTool
{
    internal partial class MediaDeviceVerifier
    {
        /// <summary>
        /// Compared ordinally and case-insensitively with each entity's ClassGuid, so a lowercase
        /// GUID from WMI still matches.
        /// </summary>
        private readonly string multimediaGUID = @"{4D36E96C-E325-11CE-BFC1-08002BE10318}";
        private readonly string programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private readonly string driverResourceFolder = "Drivers";
        public event ProgressChangedEventHandler MediaDeviceVerifyProgressChanged;
        public event LogsEventHandler LogsGenerated;

        public MediaDeviceVerifier()
        {
            driverResourceFolder = Path.Combine(programDataDir, "ObnenexRestoreTool", driverResourceFolder);
        }

        //Get all extension INF files
        private string[] GetAllResourceExtInfFilePaths()
        {
            // Searches the whole Drivers tree; the parent folder of each hit decides its APO
            // generation below.
            // Get all INF files in the Drivers directory with file name ends with "Ext.inf"
            return Directory.GetFiles(driverResourceFolder, "*Ext.inf", SearchOption.AllDirectories);
        }

        /// <summary>
        /// phaseStart is raised by 4 first, so the band 0..20 reports 4 and then spreads the device
        /// loop over 4..20. If no device matches, or WMI returns nothing, the loader from the
        /// parameterless constructor is returned, and its list is empty.
        /// </summary>
        public async Task<INFLoader> GetMatchedExtInfAsync(int phaseStart, int phaseEnd)
        {
            LogsGenerated("Gathering Media Device HWIDs...");
            phaseStart += 4;
            var cts = new System.Threading.CancellationTokenSource();
            // The collection is disposed when the method ends, which is after the second task has
            // finished walking it.
            using var objectCollection = await Task.Run(() =>
            {
                MediaDeviceVerifyProgressChanged(phaseStart);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity");
                using (searcher)
                {
                    return searcher.Get();
                }
            }, cts.Token);

            LogsGenerated("Gathering Media Device HWIDs Done.");

            LogsGenerated("Getting all extension INF files from resource...");
            string[] allExtInfResourceFiles = GetAllResourceExtInfFilePaths();

            return await Task.Run(() =>
            {
                INFLoader selectedINFLoader = new INFLoader();

                int currentIndex = 0;
                int totalCount = objectCollection.Count;
                foreach (ManagementObject obj in objectCollection.Cast<ManagementObject>())
                {
                    int progressPercentage = currentIndex * 100 / totalCount;
                    if (progressPercentage > 100) { progressPercentage = 100; }

                    int phaseDuration = phaseEnd - phaseStart;
                    int adjustedProgressPercentage = phaseStart + (progressPercentage * phaseDuration) / 100;
                    MediaDeviceVerifyProgressChanged(adjustedProgressPercentage);

                    currentIndex++;

                    string DeviceClass = obj["ClassGuid"]?.ToString();

                    if (!string.IsNullOrEmpty(DeviceClass) && DeviceClass.Equals(multimediaGUID, StringComparison.OrdinalIgnoreCase))
                    {
                        LogsGenerated("Device Name: " + obj["Name"]);
                        if (obj["HardwareID"] is string[] hardwareIDs)
                        {
                            foreach (string hardwareId in hardwareIDs)
                            {

                                string logPrintString = "Hardware ID: " + hardwareId;

                                foreach (string extInfFile in allExtInfResourceFiles)
                                {
                                    //get all hwids from extInf
                                    string[] lines = File.ReadAllLines(extInfFile);

                                    string[] matchLines = Array.FindAll(lines, line => line.Contains("%Device.ExtensionDesc%"));

                                    bool isMatch = matchLines.Any(line =>
                                    {
                                        // The device is taken as the text after the last comma, up
                                        // to the first space. For a line ending ",HDAUDIO\X ;
                                        // Render" that gives "HDAUDIO\X". A space right after the
                                        // last comma yields an empty string, which matches
                                        // nothing. The comparison is exact and case-sensitive.
                                        string device = line.Split(',').Last().Split(' ').First();
                                        return line.Contains("Render") && device == hardwareId;

                                    });

                                    if (isMatch)
                                    {
                                        logPrintString += " <- matched";
                                        LogsGenerated(logPrintString);
                                        LogsGenerated("Target Extension INF: " + extInfFile);
                                        // Splits on backslashes only, so the second-to-last
                                        // segment is the INF's immediate folder. For example,
                                        // ...\Drivers\APO4\X_Ext.inf gives APO4, while a file one
                                        // folder deeper gives that deeper folder's name and fails
                                        // the check below.
                                        string[] separatedPath = extInfFile.Split('\\');
                                        string apoGen = separatedPath[separatedPath.Length - 2];

                                        if (apoGen != "APO3" && apoGen != "APO4")
                                        {
                                            LogsGenerated("Driver folder " + extInfFile + " having incorrect APO generation: " + apoGen);
                                            throw new InstallException();
                                        }

                                        LogsGenerated("Driver APOP generation: " + apoGen);
                                        // The INFLoader constructor reads the file again and needs
                                        // a line holding this hardware ID. Returning here ends the
                                        // scan of every other ID and device.
                                        selectedINFLoader = new INFLoader(hardwareId, extInfFile, apoGen);
                                        return selectedINFLoader;
                                    }

                                }

                                // Logged without the marker when no INF matched this ID.
                                LogsGenerated(logPrintString);
                            }
                        }
                    }
                }
                return selectedINFLoader;
            }, cts.Token);
        }

        protected virtual void OnMediaDeviceVerifyProgressChanged(int percentage)
        {
            MediaDeviceVerifyProgressChanged?.Invoke(percentage);
        }

        protected virtual void OnLogsGenerated(string message)
        {
            LogsGenerated?.Invoke(message);
        }

        public delegate void LogsEventHandler(string message);
        public delegate void ProgressChangedEventHandler(int percentage);
    }
}
