/*
 * Shows whether a newer version of the app is available, and lets the user open the download or
 * put it off. The parameterless constructor runs an asynchronous check through UpdateProcess and
 * shows a spinner. The check's completion event calls UpdateProcess_CheckUpdatesCompleted. The
 * string constructor skips the check and passes that same handler a HasUpdates result it builds
 * itself. The handler keeps the download URL in m_UpdateDownloadUrl, which the Update and
 * Remind-me buttons read later. Exceptions are passed to AppHelper.ErrorHandler instead of being
 * rethrown.
 */
using System;
using System.Diagnostics;
using System.Windows;
namespace WelmeTia.Dialogs
{
    /// <summary>
    /// Interaction logic
    /// </summary>
    public partial class Update : Window
    {

        #region "Private properties"

        /// <summary>
        /// Set only in the HasUpdates branch of the completion handler; it stays null for every
        /// other status, but cmdUpdate and cmdRemindme are only shown in that branch.
        /// </summary>
        private string m_UpdateDownloadUrl;
        /// <summary>
        /// Assigned only on the CheckForUpdates path; the string constructor leaves it null because
        /// no check is run.
        /// </summary>
        private WelmeTia.UpdateProcess m_UpdateProcess;

        #endregion

        #region "Constructor and main functions"

        public Update()
        {
            // Must run before CheckForUpdates, which uses processingBar and pnlUpdates.
            this.InitializeComponent();

            // Search for updates available
            this.CheckForUpdates();
        }

        /// <summary>
        /// Check an update available to download
        /// </summary>
        public Update(string downloadUrl)
        {
            this.InitializeComponent();

            // Builds the result by hand so a known download URL goes through the same display
            // logic as a live check, with no network call.
            WelmeTia.UpdateProcess.UpdatesResult result = new UpdateProcess.UpdatesResult();
            result.Status = UpdateProcess.UpdatesStatus.HasUpdates;
            result.DownloadUrl = downloadUrl;
            this.UpdateProcess_CheckUpdatesCompleted(result);
        }

        /// <summary>
        /// UI/UX: load
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                // Show spin
                this.processingBar.Start();
                this.processingBar.Visibility = Visibility.Visible;
                // The panel stays hidden until the completion handler has filled in the labels and
                // buttons.
                this.pnlUpdates.Visibility = Visibility.Hidden;

                // Init process
                this.m_UpdateProcess = new UpdateProcess();
                // Subscribing before CheckUpdatesAsync starts means the handler is already
                // attached whenever completion is raised.
                this.m_UpdateProcess.CheckUpdatesCompleted += new UpdateProcess.CheckUpdatesCompletedDelegate(this.UpdateProcess_CheckUpdatesCompleted);
                this.m_UpdateProcess.CheckUpdatesAsync();
                
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        #endregion

        #region "Update process"

        /// <summary>
        /// Check Updates Completed
        /// </summary>
        private void UpdateProcess_CheckUpdatesCompleted(WelmeTia.UpdateProcess.UpdatesResult result)
        {
            try
            {
                // Hide spin
                this.processingBar.Stop();
                this.processingBar.Visibility = Visibility.Hidden;

                // Reset buttons
                this.cmdUpdate.Visibility = Visibility.Hidden;
                this.cmdRemindme.Visibility = Visibility.Hidden;
                // All three buttons are hidden first so that only the ones the matching case turns
                // back on are visible; a status no case matches leaves every button hidden.
                this.cmdOK.Visibility = Visibility.Hidden;

                switch (result.Status)
                {
                    // Updates NOT found
                    case UpdateProcess.UpdatesStatus.NoUpdates:

                        // user got the updated version
                        Version currentVersion = AppHelper.GetAppVersion();

                        this.lblTitle.Content = AppHelper.GetResource("Update_UpToDate_Title");
                        // The current version string fills the format placeholder in the resource
                        // text.
                        this.lblText.Text = String.Format(AppHelper.GetResource("Update_UpToDate_Text"), currentVersion.ToString());
                        this.cmdOK.Visibility = Visibility.Visible;
                        break;
                                            
                    // There are updates!
                    case UpdateProcess.UpdatesStatus.HasUpdates:

                        // Kept for cmdUpdate_Click, which opens it, and cmdRemindme_Click, which
                        // saves it.
                        this.m_UpdateDownloadUrl = result.DownloadUrl;

                        this.lblTitle.Content = AppHelper.GetResource("Update_Available_Title");
                        this.lblText.Text = AppHelper.GetResource("Update_Available_Text");

                        // Show download button
                        this.cmdUpdate.Visibility = Visibility.Visible;
                        this.cmdRemindme.Visibility = Visibility.Visible;
                        break;

                    // Error connection
                    case UpdateProcess.UpdatesStatus.ConnectionError:

                        this.lblTitle.Content = AppHelper.GetResource("Update_ConnectionError_Title");
                        this.lblText.Text = AppHelper.GetResource("Update_ConnectionError_Text");
                        this.cmdOK.Visibility = Visibility.Visible;
                        break;

                    // Error server
                    case UpdateProcess.UpdatesStatus.ServerError:

                        this.lblTitle.Content = AppHelper.GetResource("Update_ServerError_Title");
                        this.lblText.Text = AppHelper.GetResource("Update_ServerError_Text");
                        this.cmdOK.Visibility = Visibility.Visible;
                        break;

                }

                // Show panel
                this.pnlUpdates.Visibility = Visibility.Visible;
            }

            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        #endregion
        #region "UI/UX: Events"
        private void MovePanel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets the user move the window by dragging this panel; DragMove needs the left button
            // held down, which this event ensures.
            DragMove();
        }
        private void cmdClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }
        private void cmdUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // opens the url to download the app
                Process.Start(new ProcessStartInfo(this.m_UpdateDownloadUrl));

                // reset url to update
                RegProperties.UpdateDownloadUrl = "";

                // In WPF, setting DialogResult closes a window opened with ShowDialog; true tells
                // the caller that the download was chosen. Setting it on a window not shown as a
                // dialog throws, and that exception is caught below.
                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }
        private void cmdRemindme_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save the url to later reminder
                RegProperties.UpdateDownloadUrl = this.m_UpdateDownloadUrl;

                // Restart Timer
                UpdateProcess.StartUpdateRemindmeTimer();

                // False tells the caller the update was postponed, not taken, and closes the
                // dialog the same way as cmdUpdate_Click.
                this.DialogResult = false;
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }
        #endregion
    }
}
