using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace GenericObnenexRestoreTool
{
    /// <summary>
    /// Owns CommonApplicationData\ObnenexRestoreTool, the working folder the other classes read
    /// drivers from.
    /// </summary>
    internal class ResourceExtractor
    {
        public event ProgressChangedEventHandler ResourceExtractingProgressChanged;
        public event LogsEventHandler LogsGenerated;
        private readonly string resourceName = "GenericObnenexRestoreTool.Resources.Resources.zip";
        private readonly string programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public ResourceExtractor()
        {
        }

        public void ExtractResources()
        {
            // Delete exsist files
            Assembly assembly = Assembly.GetExecutingAssembly();
            string targetDir = Path.Combine(programDataDir, "ObnenexRestoreTool");
            string resourceZipFile = Path.Combine(targetDir, "Resource.zip");
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }
            var directoryInfo = new DirectoryInfo(targetDir);
            // The folder is emptied first because ZipFile.ExtractToDirectory throws IOException
            // when a target file already exists. Files are deleted before directories, so
            // Delete(true) only meets trees holding no files.
            foreach (var file in directoryInfo.GetFiles("*", SearchOption.AllDirectories))
            {
                file.Delete();
            }
            foreach (var directory in directoryInfo.GetDirectories())
            {
                directory.Delete(true);
            }

            // Save the file stream to file
            using (Stream resourceStream = assembly.GetManifestResourceStream(resourceName))
            {
                if (resourceStream == null)
                {
                    throw new FileLoadException($"Resource {resourceName} not found.");
                }
                using (FileStream fileStream = new FileStream(resourceZipFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    resourceStream.CopyTo(fileStream);
                }
            }

            // Resource.zip stays in targetDir next to the extracted content until one of the clear
            // methods removes it.
            ZipFile.ExtractToDirectory(resourceZipFile, targetDir);
        }

        /// <summary>
        /// Synchronous variant without progress or logs. It returns quietly when the folder is
        /// missing.
        /// </summary>
        public void ClearResourcesBeforeShutdown()
        {
            string targetDir = Path.Combine(programDataDir, "ObnenexRestoreTool");
            if (!Directory.Exists(targetDir))
            {
                return;
            }
            var directoryInfo = new DirectoryInfo(targetDir);
            foreach (var file in directoryInfo.GetFiles("*", SearchOption.AllDirectories))
            {
                file.Delete();
            }
            foreach (var directory in directoryInfo.GetDirectories())
            {
                directory.Delete(true);
            }
        }

        public async Task ClearResourcesAsync(int phaseStart, int phaseEnd)
        {
            int phaseDuration = phaseEnd - phaseStart;
            var cts = new CancellationTokenSource();
            await Task.Run(() =>
            {
                LogsGenerated("Cleaning up after the installation...");
                string targetDir = Path.Combine(programDataDir, "ObnenexRestoreTool");
                // A missing folder still reports phaseEnd, so progress reaches the end of this
                // phase.
                if (!Directory.Exists(targetDir))
                {
                    LogsGenerated("Done.");
                    ResourceExtractingProgressChanged(phaseEnd);
                    return;
                }
                DirectoryInfo directoryInfo = new DirectoryInfo(targetDir);
                LogsGenerated($"Cleaning {targetDir}...");
                var files = directoryInfo.GetFiles("*", SearchOption.AllDirectories);
                int total = files.Length;
                int count = 0;
                foreach (var file in files)
                {
                    // Progress is computed from the count before each delete and reported after
                    // it: 4 files over 80..100 give 80, 85, 90, 95. An empty folder skips the
                    // loop, so total is never a zero divisor.
                    int progressPercentage = (count * 100) / total;
                    if (progressPercentage > 100) progressPercentage = 100;
                    int totalProgress = phaseStart + (progressPercentage * phaseDuration) / 100;
                    file.Delete();
                    ResourceExtractingProgressChanged(totalProgress);
                    count++;
                }
                foreach (var directory in directoryInfo.GetDirectories())
                {
                    LogsGenerated($"Deleting folder {directory.Name}...");
                    directory.Delete(true);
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

        public delegate void ProgressChangedEventHandler(int percentage);
        public delegate void LogsEventHandler(string message);
    }
}
