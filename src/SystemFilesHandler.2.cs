using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace GenericObnenexRestoreTool
{
    /// <summary>
    /// Stops and deletes the service and empties its folders. The file steps log errors and
    /// continue rather than throw.
    /// </summary>
    internal class SystemFilesHandler
    {
        const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        const uint SERVICE_STOP = 0x0020;
        const uint DELETE = 0x00010000;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DeleteService(IntPtr hService);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CloseServiceHandle(IntPtr hSCObject);

        public event ProgressChangedEventHandler SystemFilesHandlerProgressChanged;
        public event LogsEventHandler LogsGenerated;

        private readonly string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        private readonly string programDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public SystemFilesHandler()
        {
        }

        private void RemoveAGSConfigurator()
        {
            // Empty folder
            string targetFolder1 = Path.Combine(winDir, @"System32\A-Volute");
            if (Directory.Exists(targetFolder1))
            {
                LogsGenerated("Cleaning folder " + targetFolder1 + " ...");
                SetAttributesNormal(targetFolder1);
                DeleteFolders(targetFolder1);
            }
        }

        private void RemoveModulesFolder()
        {
            string targetFolder = Path.Combine(programDataDir, "A-Volute");
            if (Directory.Exists(targetFolder))
            {
                LogsGenerated("Cleaning folder " + targetFolder + " ...");
                SetAttributesNormal(targetFolder);
                DeleteFolders(targetFolder);
            }
        }



        /// <summary>
        /// Attributes are reset first because File.Delete refuses read-only files with
        /// UnauthorizedAccessException. Failures are logged and skipped.
        /// </summary>
        private void SetAttributesNormal(string dir)
        {
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            foreach (var file in files)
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
        /// Deletes files only; the directory tree stays. Files held open by a running process are
        /// logged and left in place.
        /// </summary>
        private void DeleteFolders(string dir)
        {
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                LogsGenerated("Deleting file... " + file);
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    LogsGenerated($"File {file} is being used, let it be overwritten later.");
                }
            }
        }

        private void StopAndDeleteService(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);
            IntPtr serviceHandle;
            IntPtr SCManagerHandle;

            // Any exception here ends the method without deleting. That covers a missing service,
            // where Status throws, and a stop that does not reach Stopped within 10 seconds.
            try
            {
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    LogsGenerated("Stopping service: " + serviceName);
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    LogsGenerated("Service stopped.");
                }
            }
            catch
            {
                LogsGenerated(serviceName + " not existed, continue the process...");
                return;
            }
            // A zero manager handle makes OpenService return zero too, so that case is logged as a
            // missing service.
            SCManagerHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            serviceHandle = OpenService(SCManagerHandle, serviceName, DELETE | SERVICE_STOP);
            if (serviceHandle == IntPtr.Zero)
            {
                LogsGenerated(serviceName + " not existed, continue the process...");
                CloseServiceHandle(SCManagerHandle);
                return;
            }
            // DeleteService only marks the service for deletion. Stopping it first lets the
            // removal complete once the handles below are closed.
            if (!DeleteService(serviceHandle))
            {
                LogsGenerated("Failed to delete service: " + serviceName + ".");
                CloseServiceHandle(serviceHandle);
                CloseServiceHandle(SCManagerHandle);
                return;
            }
            LogsGenerated("Service " + serviceName + " deleted successfully.");
            // The service handle is closed before the manager handle it was opened from.
            CloseServiceHandle(serviceHandle);
            CloseServiceHandle(SCManagerHandle);
        }

        public async Task RemoveSystemFilesAsync()
        {
            var cts = new CancellationTokenSource();
            // The service is stopped before the folders are cleaned, so fewer of its files are
            // still held open when deletion runs.
            await Task.Run(() =>
            {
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

        public delegate void ProgressChangedEventHandler(int percentage);
        public delegate void LogsEventHandler(string message);
    }
}
