/*
 * Unpacks the zip embedded in the assembly into a working folder under CommonApplicationData, and
 * deletes that folder's contents again after the run. ExtractResourcesAsync creates the folder if
 * needed, deletes every file and subfolder in it, writes the embedded resource to Resource.zip
 * there and extracts it in place. ClearResourcesAsync runs the same delete on its own and leaves
 * the working folder itself in place. Progress and text go out through events raised directly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.IO.Compression;

namespace GenericObnenexRestoreTool
{
    internal partial class ResourceExtractor
    {
        /// <summary>
        /// A manifest resource name is the default namespace, the folder path and the file name
        /// joined by dots. GetManifestResourceStream returns null when no resource has this exact
        /// name.
        /// </summary>
        private readonly string resourceName = "GenericObnenexRestoreTool.Resources.Resources.zip";
        private readonly string programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public event ProgressChangedEventHandler ResourceExtractingProgressChanged;
        public event LogsEventHandler LogsGenerated;

        public ResourceExtractor()
        {

        }


        /// <summary>
        /// The band is cut into thirds by integer division. Example: 0..30 gives an interval of 10;
        /// the method reports 10 before cleaning, 10..19 during cleaning, and 30 at the end. For
        /// 0..31 the interval is still 10, so the last report is 30, not 31.
        /// </summary>
        public async Task ExtractResourcesAsync(int phaseStart, int phaseEnd)
        {
            int phaseDuration = phaseEnd - phaseStart;
            int stepsInterval = phaseDuration / 3;

            var cts = new System.Threading.CancellationTokenSource();
            await Task.Run(() =>
            {

                //Get embedded resource
                Assembly assembly = Assembly.GetExecutingAssembly();

                string workingDir = Path.Combine(programDataDir, "ObnenexRestoreTool");
                string resourceFilePath = Path.Combine(workingDir, "Resource.zip");

                //Make sure the folder is created
                if (!Directory.Exists(workingDir))
                {
                    LogsGenerated("Creating working directory...");
                    Directory.CreateDirectory(workingDir);
                }

                //Clean up remaining files
                ResourceExtractingProgressChanged(phaseStart + stepsInterval);
                DirectoryInfo directory = new DirectoryInfo(workingDir);

                LogsGenerated("Cleaning " + workingDir + "...");

                // The cleanup also removes Resource.zip and the files extracted by an earlier run.
                // ExtractToDirectory throws when a destination file already exists, so extraction
                // needs an empty folder.
                FileInfo[] files = directory.GetFiles("*", SearchOption.AllDirectories);
                int totalFiles = files.Length;
                int fileNumber = 0;

                foreach (FileInfo file in files)
                {
                    int progressPercentage = fileNumber * 100 / totalFiles;
                    if (progressPercentage > 100) { progressPercentage = 100; }
                    int adjustedProgressPercentage = phaseStart + stepsInterval + (progressPercentage * stepsInterval) / 100;
                    file.Delete();
                    fileNumber++;
                    ResourceExtractingProgressChanged(adjustedProgressPercentage);
                }

                // Once the files are gone, each subfolder tree is removed recursively.
                foreach (DirectoryInfo subDirectory in directory.GetDirectories())
                {
                    LogsGenerated("Deleting folder " + subDirectory.Name + "...");
                    subDirectory.Delete(true);
                }

                LogsGenerated("Extracting resources...");
                //Copy zipped file from resource
                Stream resource = assembly.GetManifestResourceStream(resourceName);
                // Null here means the name does not match any resource in the assembly.
                if (resource == null)
                {
                    LogsGenerated("Resource " + resourceName + " not found.");
                    throw new FileLoadException();
                }

                //Create a file to write to.
                FileStream fileStream = new FileStream(resourceFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                //Copy zip.
                try
                {
                    resource.CopyTo(fileStream);
                }
                finally
                {
                    // Both streams are closed before extraction so the zip on disk is complete and
                    // not held open when ZipFile reads it.
                    fileStream.Dispose();
                    resource.Dispose();
                }

                //Extract to working directory
                ZipFile.ExtractToDirectory(resourceFilePath, workingDir);

                ResourceExtractingProgressChanged(phaseStart + stepsInterval * 3);
                LogsGenerated("Extracting resources done.");

            }, cts.Token);
        }

        /// <summary>
        /// Reports phaseEnd only when the working folder is missing. Otherwise the last report
        /// falls short of phaseEnd, and the folder itself stays behind, empty.
        /// </summary>
        public async Task ClearResourcesAsync(int phaseStart, int phaseEnd)
        {
            int phaseDuration = phaseEnd - phaseStart;

            var cts = new System.Threading.CancellationTokenSource();
            await Task.Run(() =>
            {
                LogsGenerated("Cleaning up after the installation...");
                string workingDir = Path.Combine(programDataDir, "ObnenexRestoreTool");

                if (!Directory.Exists(workingDir))
                {
                    LogsGenerated("Done.");
                    ResourceExtractingProgressChanged(phaseEnd);
                    return;
                }

                DirectoryInfo directory = new DirectoryInfo(workingDir);
                LogsGenerated("Cleaning " + workingDir + "...");

                FileInfo[] files = directory.GetFiles("*", SearchOption.AllDirectories);
                int totalFiles = files.Length;
                int fileNumber = 0;

                foreach (FileInfo file in files)
                {
                    int progressPercentage = fileNumber * 100 / totalFiles;
                    if (progressPercentage > 100) { progressPercentage = 100; }
                    // Uses the full band, e.g. phaseStart 80, phaseEnd 100, file 3 of 4: 80 + 75 *
                    // 20 / 100 = 95.
                    // Progress is computed from the count before each delete and reported after
                    // it: 4 files over 80..100 give 80, 85, 90, 95. An empty folder skips the
                    // loop, so total is never a zero divisor.
                    int adjustedProgressPercentage = phaseStart + (progressPercentage * phaseDuration) / 100;
                    file.Delete();
                    fileNumber++;
                    ResourceExtractingProgressChanged(adjustedProgressPercentage);
                }

                foreach (DirectoryInfo subDirectory in directory.GetDirectories())
                {
                    LogsGenerated("Deleting folder " + subDirectory.Name + "...");
                    subDirectory.Delete(true);
                }
            }, cts.Token);
        }

        protected virtual void OnExtractingProgressChanged(int percentage)
        {
            ResourceExtractingProgressChanged?.Invoke(percentage);
        }

        protected virtual void OnLogsGenerated(string message)
        {
            LogsGenerated?.Invoke(message);
        }



        public delegate void LogsEventHandler(string message);
        public delegate void ProgressChangedEventHandler(int percentage);
    }
}
