/*
 * Looks through the Plug and Play devices reported by WMI for one in the multimedia class whose
 * hardware ID is named on a render line of a bundled extension INF, and returns an INFLoader for
 * the first such pair. Devices, their hardware IDs and the INF paths are tried in nested order, so
 * the earliest match in enumeration order wins. Each hardware ID seen along the way is recorded as
 * "name / Hardware ID: id" and returned alongside the loader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using GenericObnenexRestoreTool;
using System.Configuration.Install;

namespace GenericObnenexRestoreTool
{
    internal partial class MediaDeviceVerifier
    {
        public (INFLoader, List<String>) GetMatchedExtInf()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");
            var devices = searcher.Get();
            string[] infPaths = GetAllResourceExtInfFilePaths();

            INFLoader infLoader = new INFLoader();
            List<string> hwids = new List<string>();

            foreach (var device in devices.Cast<ManagementObject>())
            {
                string classGuid = device["ClassGuid"]?.ToString();

                if (!string.IsNullOrEmpty(classGuid) && classGuid.Equals(multimediaGUID, StringComparison.OrdinalIgnoreCase))
                {
                    string deviceName = device["Name"]?.ToString();

                    if (device["HardwareID"] is string[] hardwareIds)
                    {
                        foreach (var hardwareId in hardwareIds)
                        {
                            string output = $"{deviceName} / Hardware ID: {hardwareId}";
                            hwids.Add(output);
                            foreach (var extInfPath in infPaths)
                            {
                                // A candidate line must contain %Device.ExtensionDesc%. It then
                                // matches when it also contains Render and the text after its last
                                // comma, up to the first space, equals the hardware ID exactly,
                                // case included. For example, a line ending in ",ABC xyz" compares
                                // "ABC".
                                Predicate<string> contains = (line) => { return line.Contains("%Device.ExtensionDesc%"); };
                                Func<string, bool> match = (line) =>
                                {
                                    string rightC = line.Split(',').Last();
                                    string hwid = rightC.Split(' ').First();
                                    return line.Contains("Render") && hwid == hardwareId;
                                };
                                // Each INF file is read again for every hardware ID that is
                                // checked.
                                var extInfStrs = Array.FindAll(File.ReadAllLines(extInfPath), contains);
                                var isMatched = extInfStrs.Any(match);
                                if (isMatched)
                                {
                                    string[] paths = extInfPath.Split('\\');
                                    // The name of the INF's parent folder is taken as its APO
                                    // generation, so ...\APO4\x.inf gives APO4. Any other folder
                                    // name ends the whole search with an InstallException.
                                    string apoGen = paths[paths.Length - 2];
                                    if (apoGen != "APO3" && apoGen != "APO4") { throw new InstallException($"Driver folder {extInfPath} having incorrect APO generation: {apoGen}"); }
                                    infLoader = new INFLoader(hardwareId, extInfPath, apoGen);
                                    // The hwids returned here hold only the IDs seen up to and
                                    // including the matching one.
                                    return (infLoader, hwids);
                                }
                            }
                        }
                    }
                }
            }
            // With no match, the loader is the one built by INFLoader's parameterless constructor,
            // and hwids lists every ID that was checked.
            return (infLoader, hwids);
        }
    }
}
