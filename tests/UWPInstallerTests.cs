/*
 * Checks that, where winget is not found, InstallUwpAppAsync returns false, logs exactly one
 * message telling the user to get the app from the store, and reports no progress within its 70 to
 * 90 slice.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace GenericObnenexRestoreTool.Tests
{
    public class UWPInstallerTests
    {
        [Fact]
        public async Task InstallWithoutWingetReturnsFalseSoTheStorePageOpens()
        {
            var logs = new List<string>();
            var progress = new List<int>();
            var installer = new UWPInstaller();
            installer.UWPInstallProgressChanged += progress.Add;
            installer.LogsGenerated += logs.Add;

            bool installed = await installer.InstallUwpAppAsync(70, 90);

            Assert.False(installed);
            Assert.Equal(new[] { "Winget not found. User should download the UWP from store manually." }, logs);
            Assert.Empty(progress);
        }
    }
}
