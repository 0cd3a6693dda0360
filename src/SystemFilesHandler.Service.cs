using System;
using System.ServiceProcess;

namespace GenericObnenexRestoreTool
{
    /// <summary>
    /// Stops and deletes the service and empties its folders. The file steps log errors and
    /// continue rather than throw.
    /// </summary>
    internal partial class SystemFilesHandler
    {
        /// <summary>
        /// Any exception while reading the status or stopping, including the 10-second wait
        /// expiring, is logged as a missing service and ends the method without deleting.
        /// </summary>
        private void StopAndDeleteService(string serviceName)
        {
            //This will delete Obnenex service
            ServiceController sc = new ServiceController(serviceName);
            IntPtr serviceHandle;
            IntPtr SCManagerHandle;

            // Any exception here ends the method without deleting. That covers a missing service,
            // where Status throws, and a stop that does not reach Stopped within 10 seconds.
            try
            {
                // Check if the service is already stopped
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    LogsGenerated("Stopping service: " + serviceName);
                    // Stop the service
                    sc.Stop();
                    // Wait for the service to stop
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
            // Open a handle to the service with delete and control access
            // Zero for any failure, including a zero manager handle or refused access; all are
            // logged as a missing service.
            serviceHandle = OpenService(SCManagerHandle, serviceName, DELETE | SERVICE_STOP);
            if (serviceHandle == IntPtr.Zero)
            {
                LogsGenerated(serviceName + " not existed, continue the process...");
                CloseServiceHandle(SCManagerHandle);
                return;
            }
            // DeleteService only marks the service for deletion. Stopping it first lets the
            // removal complete once the handles below are closed.
            // DeleteService only marks the service; the SCM removes it once every open handle
            // to it is closed.
            // Attempt to delete the service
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
    }
}
