/*
 * Runs the controller's startup checks, which extract the bundled resources and then look for INFs
 * matching this device's audio hardware. The match is kept in a field shared with the rest of the
 * partial class. Each check returns false on failure, after ShowInitFailedMsg switches the view
 * into a failure state with a red description and a log text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using Windows.System;
using System.Configuration.Install;

namespace GenericObnenexRestoreTool
{
    internal partial class Controller
    {
        /// <summary>
        /// Assigned only by SelectInstalledInfs, and only when at least one INF is due to be
        /// installed.
        /// </summary>
        private INFLoader targetINFs;

        /// <summary>
        /// Extract the necessary resources
        /// </summary>
        private bool ExtractResources()
        {
            try
            {
                var resourceCleaner = new ResourceExtractor();
                resourceCleaner.ExtractResources();
            }
            catch(Exception e)
            {
                string desc = "Failed to extract necessary files for restoring Obnenex.";
                // The exception message and stack trace together become the log text shown to the
                // user.
                string message = e.Message + "\n";
                message += "Details: " + e.StackTrace;

                ShowInitFailedMsg(desc, message);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Select target INFs that are installed
        /// </summary>
        private bool SelectInstalledInfs()
        {
            try
            {
                MediaDeviceVerifier mediaDeviceVerifier = new MediaDeviceVerifier();
                var (extInfs, foundHWIDs) = mediaDeviceVerifier.GetMatchedExtInf();
                // An empty install list counts as a failure even though no exception was thrown.
                if (extInfs.GetINFsToBeInstalled().Count > 0)
                {
                    targetINFs = extInfs;
                    return true;
                }
                // We also print out the full list of audio device hardware IDs.
                string desc = "No supported audio codec found on this device.\nThe following are the audio device hardware IDs detected on your system:";
                // One hardware ID per line, so the log lists every ID the verifier reported.
                string meesages = string.Join(Environment.NewLine, foundHWIDs);
                ShowInitFailedMsg(desc, meesages);
            }
            catch(Exception e) 
            {
                string desc = "An error occurred while searching for a supported audio device.";
                string message = e.Message + "\n";
                message += "Details: " + e.StackTrace;

                ShowInitFailedMsg(desc, message);
            }
              
            // Reached both when no INF matched and when an exception was caught.
            return false;
        }

        /// <summary>
        /// Show message when init failed
        /// </summary>
        private void ShowInitFailedMsg(string desc, string messages)
        {
            view.WelcomeLogo.Visibility = Visibility.Hidden;
            // The install button is relabelled rather than hidden once startup has failed.
            view.InstallBtn.Content = "Contact us";
            view.LogsScroller.Height = 170;
            view.FailedDesc.Height = 80;
            view.FailedDesc.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFC6C85"));
            view.FailedDesc.Text = desc;
            view.LogsBlock.Text = messages;
            // Keeps the end of a long log, such as a stack trace, in view.
            view.LogsScroller.ScrollToBottom();
        }
    }
}
