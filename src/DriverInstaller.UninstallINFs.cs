/*
 * Finds third-party driver packages in the Windows INF folder whose CatalogFile line names one of
 * the ObnenexCatalogs, and passes each one to UninstallINF while reporting progress across a range
 * the caller gives. The file list is built on one worker task, and a second task then walks it.
 * Progress is reported before each file is read, so the value moves from phaseStart toward
 * phaseEnd.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GenericObnenexRestoreTool
{
    internal partial class DriverInstaller
    {
        /// <summary>
        /// Catalog file names that mark an INF as an Obnenex package.
        /// </summary>
        readonly string[] ObnenexCatalogs = {
                    "A-VoluteNh3ApoSwc.cat", "A-VoluteNhApo4Swc.cat", "AVoluteNH3Ext.cat", "NHMirroringInstallerSWC.cat", "Obnenex_Mirroring.cat", "ObnenexBTLink.cat", "ObnenexXVAD.cat"
                };

        public async Task UninstallINFsAsync(int phaseStart, int phaseEnd)
        {
            int phaseDuration = phaseEnd - phaseStart;
            LogsGenerated("Getting installed oem drivers...");
            var cts = new CancellationTokenSource();
            List<string> oemInfPaths = await Task.Run(() =>
            {
                var list = new List<string>();
                var searchDirectory = Path.Combine(winDir, "INF");
                var searchPattern = "oem*.inf";
                // Only files named oem*.inf directly in winDir\INF are listed, and subfolders are
                // not searched.
                return Directory.EnumerateFiles(searchDirectory, searchPattern).ToList();
            }, cts.Token);

            await Task.Run(() =>
            {
                int count = 0;
                int total = oemInfPaths.Count;
                foreach (var oemInfPath in oemInfPaths)
                {
                    // Progress uses count before it is incremented, so the first file reports
                    // phaseStart and the last one stays below phaseEnd. With no files the loop
                    // never runs, so total is never zero here. Example: with phaseStart 20,
                    // phaseEnd 60 and four files, the third file gives 2*100/4 = 50, and 20 +
                    // 50*40/100 = 40.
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
    }
}
