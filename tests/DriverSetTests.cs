/*
 * Exercises ResourceExtractor and INFLoader against the real working folder rather than a
 * temporary one. Extraction unpacks the driver set under Drivers, INFLoader turns an extension INF
 * and hardware ID into the ordered list of INFs to install, and clearing must leave the working
 * folder present but empty. Since one test's clearing removes files another reads, every test
 * extracts before it looks at the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace GenericObnenexRestoreTool.Tests
{
    /// <summary>
    /// One class, so its tests run one after another: they share the working folder under
    /// ProgramData (/usr/share on Linux).
    /// </summary>
    public class DriverSetTests
    {
        /// <summary>
        /// Asserted to survive clearing, unlike its contents.
        /// </summary>
        private static readonly string WorkingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObnenexRestoreTool");
        private static readonly string DriversDir = Path.Combine(WorkingDir, "Drivers");

        [Fact]
        public void StartUnpacksTheDriverSetOverLeftoversAndExitEmptiesTheFolder()
        {
            var extractor = new ResourceExtractor();

            extractor.ExtractResources();
            // A second run over the files of the first must still succeed and add no duplicates.
            extractor.ExtractResources();

            Assert.True(File.Exists(Path.Combine(DriversDir, "APO4", "ObnenexApo4Swc.inf")));
            // Exactly two extension INFs exist across all subfolders after both runs.
            Assert.Equal(2, Directory.GetFiles(DriversDir, "*Ext.inf", SearchOption.AllDirectories).Length);

            extractor.ClearResourcesBeforeShutdown();

            Assert.True(Directory.Exists(WorkingDir));
            Assert.Empty(Directory.EnumerateFileSystemEntries(WorkingDir));
        }

        /// <summary>
        /// Each row gives an APO generation folder, its extension INF, a hardware ID, and the
        /// expected driver INFs relative to Drivers, in install order.
        /// </summary>
        [Theory]
        [InlineData("APO3", "ObnenexApo3Ext.inf", @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0256&SUBSYS_10431E13",
            new[] { "APO3/ObnenexApo3Swc.inf", "MSWC/ObnenexMirroringSwc.inf", "MDEV/ObnenexMirroring.inf" })]
        [InlineData("APO4", "ObnenexApo4Ext.inf", @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0294&SUBSYS_10431F11",
            new[] { "APO4/ObnenexApo4Swc.inf", "MSWC/ObnenexMirroringSwc.inf", "MDEV/ObnenexMirroring.inf", "BTLINK/ObnenexBTLink.inf", "XVAD/ObnenexXVAD.inf" })]
        public void InstallListHoldsTheExtensionInfThenItsApoInfsThenTheOptionalParts(string apoGen, string extInfName, string hwid, string[] driverInfs)
        {
            new ResourceExtractor().ExtractResources();
            string extInf = Path.Combine(DriversDir, "Extensions", apoGen, extInfName);

            var loader = new INFLoader(hwid, extInf, apoGen);

            var expected = new List<string> { extInf };
            foreach (string inf in driverInfs)
            {
                expected.Add(Path.Combine(DriversDir, inf));
            }
            // Sequence equality, so the extension INF must come first and the rest in the row's
            // order.
            Assert.Equal(expected, loader.GetINFsToBeInstalled());
        }

        [Fact]
        public async Task InstallPhasesZeroAndSevenStayInTheirSlicesAndLeaveTheFolderEmpty()
        {
            var progress = new List<int>();
            var logs = new List<string>();
            var extractor = new ResourceExtractor();
            extractor.ResourceExtractingProgressChanged += progress.Add;
            extractor.LogsGenerated += logs.Add;

            await extractor.ExtractResourcesAsync(0, 10);

            Assert.NotEmpty(progress);
            Assert.All(progress, value => Assert.InRange(value, 0, 10));
            Assert.Contains("Extracting resources done.", logs);
            Assert.True(File.Exists(Path.Combine(DriversDir, "XVAD", "ObnenexXVAD.inf")));

            progress.Clear();
            // Progress was cleared so only values from clearing are checked against the 90 to 100
            // slice.
            await extractor.ClearResourcesAsync(90, 100);

            Assert.NotEmpty(progress);
            Assert.All(progress, value => Assert.InRange(value, 90, 100));
            Assert.Empty(Directory.EnumerateFileSystemEntries(WorkingDir));
        }
    }
}
