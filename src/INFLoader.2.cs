using GenericObnenexRestoreTool;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GenericObnenexRestoreTool
{
    /// <summary>
    /// Builds the ordered list of INFs to install for one matched hardware ID. The parameterless
    /// constructor leaves the list empty, so installing from it does nothing.
    /// </summary>
    internal class INFLoader
    {
        private readonly string programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private readonly string driverResourceFolder = "Drivers";
        private List<String> targetINFs = new List<String>();

        public INFLoader()
        {
        }

        public INFLoader(string hwid, string extensionINF, string apoGen)
        {
            driverResourceFolder = Path.Combine(programDataDir, "ObnenexRestoreTool", driverResourceFolder);
            var allLines = File.ReadAllLines(extensionINF);
            // Precondition: extensionINF must contain a line holding hwid, or Find returns null
            // and this throws. The first comma field, after the prefix is removed, names the
            // sections. For example, "%Device.ExtensionDesc% = X_Inst, ..." gives
            // [X_Inst.Components] and [X_Inst.Devices].
            string[] manufacturerLine = Array.Find(allLines, (line) => { return line.Contains(hwid); }).Replace("%Device.ExtensionDesc% = ", "").Split(',');
            string infName = manufacturerLine.First();
            string compSectionName = $"[{infName}.Components]";
            string devSectionName = $"[{infName}.Devices]";
            int compSectionLine = Array.FindIndex(allLines, (line) => { return line.Contains(compSectionName); });
            int devSectionLine = Array.FindIndex(allLines, (line) => { return line.Contains(devSectionName); });
            targetINFs.Add(extensionINF);
            // Every folder read in this constructor must exist under Drivers, or GetFiles throws.
            foreach (var file in Directory.GetFiles(Path.Combine(driverResourceFolder, $"{apoGen}"), "*.inf", SearchOption.TopDirectoryOnly))
            {
                targetINFs.Add(file);
            }
            if (compSectionLine != -1)
            {
                // A section ends at the next line containing '['. A marker listed twice adds its
                // folder's INFs twice.
                for (int i = compSectionLine + 1; i < allLines.Length && !allLines[i].Contains('['); i++)
                {
                    if (allLines[i].Contains("Obnenex_Mirroring_Install"))
                    {
                        foreach (var file in Directory.GetFiles(Path.Combine(driverResourceFolder, "MSWC"), "*.inf", SearchOption.TopDirectoryOnly))
                        {
                            targetINFs.Add(file);
                        }
                    }
                }
            }
            if (devSectionLine != -1)
            {
                for (int i = devSectionLine + 1; i < allLines.Length && !allLines[i].Contains('['); i++)
                {
                    if (allLines[i].Contains("Obnenex_Mirroring_RootDevice_Inst"))
                    {
                        foreach (var file in Directory.GetFiles(Path.Combine(driverResourceFolder, "MDEV"), "*.inf", SearchOption.TopDirectoryOnly))
                        {
                            targetINFs.Add(file);
                        }
                    }
                    if (allLines[i].Contains("Obnenex_BTLink_RootDevice_Inst"))
                    {
                        foreach (var file in Directory.GetFiles(Path.Combine(driverResourceFolder, "BTLINK"), "*.inf", SearchOption.TopDirectoryOnly))
                        {
                            targetINFs.Add(file);
                        }
                    }
                    if (allLines[i].Contains("Obnenex_XVAD_RootDevice_Inst"))
                    {
                        foreach (var file in Directory.GetFiles(Path.Combine(driverResourceFolder, "XVAD"), "*.inf", SearchOption.TopDirectoryOnly))
                        {
                            targetINFs.Add(file);
                        }
                    }
                }
            }
        }

        public List<String> GetINFsToBeInstalled()
        {
            return targetINFs;
        }
    }
}
