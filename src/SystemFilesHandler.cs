/*
 * Removes files left in a vendor folder under System32 and one under CommonApplicationData.
 * RemoveSystemFilesAsync calls StopAndDeleteService for ObnenexService, then empties the two
 * folders in turn. Each folder is emptied by clearing the attributes on every file and then
 * deleting every file. Failures on single files are logged and skipped, so locked files and the
 * folders themselves stay. LogsGenerated is raised directly.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Threading.Tasks;


namespace GenericObnenexRestoreTool
{
    internal partial class SystemFilesHandler
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the service API's error code after a
        /// failed call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(
            string lpMachineName,
            string lpDatabaseName,
            uint dwDesiredAccess
        );

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr hService);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        //Service related access
        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const uint SERVICE_STOP = 0x00000020;
        private const uint DELETE = 0x00010000;
        public event ProgressChangedEventHandler SystemFilesHandlerProgressChanged;
        public event LogsEventHandler LogsGenerated;
        private readonly string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        private readonly string programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public SystemFilesHandler()
        {

        }

        /// <summary>
        /// Builds the folder path under System32 from winDir, and cleans the folder only when it
        /// exists.
        /// </summary>
        private void RemoveAGSConfigurator()
        {
            //AGS configurator
            // Empty folder
            string agsConfigurator = Path.Combine(winDir, @"System32\A-Volute");

            if (Directory.Exists(agsConfigurator))
            {
                LogsGenerated("Cleaning folder " + agsConfigurator + " ...");
                // Attributes are cleared first because File.Delete fails on read-only files.
                SetAttributesNormal(agsConfigurator);
                DeleteFiles(agsConfigurator);
            }
        }

        private void RemoveModulesFolder()
        {
            //Obnenex sound modules
            string modulesFolder = Path.Combine(programDataDir, "A-Volute");

            if (Directory.Exists(modulesFolder))
            {
                LogsGenerated("Cleaning folder " + modulesFolder + " ...");
                SetAttributesNormal(modulesFolder);
                DeleteFiles(modulesFolder);
            }
        }

        /// <summary>
        /// Each file is handled in its own try, so one failure logs and moves on. The directory
        /// listing runs outside the try, so an unreadable subfolder throws out of the whole task.
        /// </summary>
        private void SetAttributesNormal(string dir)
        {
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    LogsGenerated("Setting file attribute... " + file);
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                catch
                {

                    LogsGenerated("Setting file attribute failed. Skip the process.");
                }
            }

        }

        /// <summary>
        /// Deletes files only, walking every subfolder; the empty folder tree remains.
        /// </summary>
        private void DeleteFiles(string dir)
        {
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                LogsGenerated("Deleting file... " + file);

                try
                {
                    File.Delete(file);
                }
                catch
                {
                    LogsGenerated("File " + file + " is being used, let it be overwritten later.");
                }
            }
        }

        /// <summary>
        /// No progress is raised here. An exception from the service step or from a folder listing
        /// ends the task and surfaces at the await.
        /// </summary>
        public async Task RemoveSystemFilesAsync()
        {
            var cts = new System.Threading.CancellationTokenSource();
            await Task.Run(() =>
            {


                //Stopping Obnenex service
                // The service is stopped before the folders are cleaned, so fewer of its files are
                // still held open when deletion runs.
                StopAndDeleteService("ObnenexService");

                RemoveAGSConfigurator();

                RemoveModulesFolder();

            }, cts.Token);
        }

        protected virtual void OnSystemFilesHandlerProgressChanged(int percentage)
        {
            SystemFilesHandlerProgressChanged?.Invoke(percentage);
        }

        protected virtual void OnLogsGenerated(string message)
        {
            LogsGenerated?.Invoke(message);
        }



        public delegate void LogsEventHandler(string message);
        public delegate void ProgressChangedEventHandler(int percentage);
    }
}
