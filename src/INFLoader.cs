using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GenericObnenexRestoreTool
{
    /// <summary>
    /// Builds the ordered list of INF paths to install for one matched hardware ID.
    /// </summary>
    internal class INFLoader
    {
        private readonly string programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private readonly string driverResourceFolder = "Drivers";

        private List<string> targetINFs = new List<string>();

        /// <summary>
        /// Leaves the list empty. MediaDeviceVerifier returns this when no device matches.
        /// </summary>
        public INFLoader()
        {

        }

        public INFLoader(string hwid, string extensionINF, string apoGen)
        {
            driverResourceFolder = Path.Combine(programDataDir, "ObnenexRestoreTool", driverResourceFolder);

            string[] extInfLines = File.ReadAllLines(extensionINF);
            // hwid must occur in some line, or Array.Find returns null and the chain throws
            // NullReferenceException. E.g. "%Device.ExtensionDesc% = Foo_Ext,HDAUDIO\X" gives
            // "Foo_Ext".
            // Precondition: extensionINF must contain a line holding hwid, or Find returns null
            // and this throws. The first comma field, after the prefix is removed, names the
            // sections. For example, "%Device.ExtensionDesc% = X_Inst, ..." gives
            // [X_Inst.Components] and [X_Inst.Devices].
            string apoCompName = Array.Find(extInfLines, line => line.Contains(hwid))
                                 .Replace("%Device.ExtensionDesc% = ", "")
                                 .Split(',')
                                 .First();

            string compSectionName = "[" + apoCompName + ".Components]";
            string devSectionName = "[" + apoCompName + ".Devices]";
            // -1 when a section is absent; the matching block below is then skipped.
            int compIndex = Array.FindIndex(extInfLines, line => line.Contains(compSectionName));
            int devIndex = Array.FindIndex(extInfLines, line => line.Contains(devSectionName));

            //Extension INF
            targetINFs.Add(extensionINF);

            //APO INF
            string[] APOINF = Directory.GetFiles(Path.Combine(driverResourceFolder, apoGen), "*.inf", SearchOption.TopDirectoryOnly);
            // Top-level INFs of the generation folder; a missing folder makes Directory.GetFiles
            // throw DirectoryNotFoundException.
            // Every folder read in this constructor must exist under Drivers, or GetFiles throws.
            foreach (string file in APOINF)
            {
                targetINFs.Add(file);
            }

            //Mirroring SWC4 INF
            if (compIndex != -1)
            {
                // Scans the section body up to the next line containing '['; a '[' anywhere in a
                // line ends the scan.
                for (int i = compIndex + 1; i < extInfLines.Length && !extInfLines[i].Contains('['); i++)
                {
                    // Each matching line appends the whole folder again, so the list can hold
                    // duplicates.
                    if (extInfLines[i].Contains("Obnenex_Mirroring_Install"))
                    {
                        string[] mirroringSWC4 = Directory.GetFiles(Path.Combine(driverResourceFolder, "MSWC"), "*.inf", SearchOption.TopDirectoryOnly);
                        foreach (string file in mirroringSWC4)
                        {
                            targetINFs.Add(file);
                        }
                    }
                }
            }

            if (devIndex != -1)
            {
                for (int i = devIndex + 1; i < extInfLines.Length && !extInfLines[i].Contains('['); i++)
                {

                    if (extInfLines[i].Contains("Obnenex_Mirroring_RootDevice_Inst"))
                    {
                        //Mirroring DEV INF
                        string[] mirroringDEV = Directory.GetFiles(Path.Combine(driverResourceFolder, "MDEV"), "*.inf", SearchOption.TopDirectoryOnly);
                        foreach (string file in mirroringDEV)
                        {
                            targetINFs.Add(file);
                        }
                    }

                    if (extInfLines[i].Contains("Obnenex_BTLink_RootDevice_Inst"))
                    {
                        //BTLINK DEV INF
                        string[] btlinkDEV = Directory.GetFiles(Path.Combine(driverResourceFolder, "BTLINK"), "*.inf", SearchOption.TopDirectoryOnly);
                        foreach (string file in btlinkDEV)
                        {
                            targetINFs.Add(file);
                        }
                    }
                    
                    if (extInfLines[i].Contains("Obnenex_XVAD_RootDevice_Inst"))
                    {
                        //XVAD DEV INF
                        string[] xvadDEV = Directory.GetFiles(Path.Combine(driverResourceFolder, "XVAD"), "*.inf", SearchOption.TopDirectoryOnly);
                        foreach (string file in xvadDEV)
                        {
                            targetINFs.Add(file);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<string> GetINFsToBeInstalled()
        {
            return targetINFs;
        }
    }
}
