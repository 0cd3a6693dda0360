/*
 * Unpacks the driver bundle embedded in the assembly into the working folder, and empties that
 * folder again. ExtractResources rebuilds the folder's contents from scratch each time: it deletes
 * everything, writes the resource named by resourceName to Resource.zip inside the folder, and
 * extracts it there. ClearResourcesBeforeShutdown does only the deletion, so Resource.zip is
 * removed along with everything else.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace GenericObnenexRestoreTool
{
    /// <summary>
    /// Owns CommonApplicationData\ObnenexRestoreTool, the working folder the other classes read
    /// drivers from.
    /// </summary>
    internal partial class ResourceExtractor
    {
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
            // Files are deleted at every depth first, then each top-level subfolder is removed
            // recursively, while the folder itself stays. Emptying it matters because
            // ZipFile.ExtractToDirectory throws if a file it would write already exists.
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
                // A missing resource throws before Resource.zip is created, leaving the folder
                // empty.
                if (resourceStream == null)
                {
                    throw new FileLoadException($"Resource {resourceName} not found.");
                }
                using (FileStream fileStream = new FileStream(resourceZipFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    resourceStream.CopyTo(fileStream);
                }
            }

            ZipFile.ExtractToDirectory(resourceZipFile, targetDir);
        }

        public void ClearResourcesBeforeShutdown()
        {
            string targetDir = Path.Combine(programDataDir, "ObnenexRestoreTool");
            // There is nothing to clear if the folder was never created. Otherwise the same
            // emptying as in ExtractResources is done.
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
    }
}
