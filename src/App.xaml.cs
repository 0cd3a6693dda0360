using System.Windows;

namespace GenericObnenexRestoreTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Cleanup errors are swallowed so a failing delete never blocks or crashes shutdown.
        /// </summary>
        private void App_Exit(object sender, ExitEventArgs e)
        {
            // Clear the resource folders
            try
            {
                ResourceExtractor resourceCleaner = new ResourceExtractor();
                resourceCleaner.ClearResourcesBeforeShutdown();
            }
            catch { }
        }
    }
}
