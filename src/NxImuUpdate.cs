using System;
using System.Threading;
using MaxxAudioPro;
using WelmeTia.Dialogs;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace WelmeTia
{
    /// <summary>
    /// Drives the IMU firmware update: works out whether an app step, a boot step or both are
    /// needed, starts the device update, polls its status and runs the dialogs. A two-step update
    /// needs the device to be reset and to reconnect between the steps.
    /// </summary>
    public class NxImuUpdate
    {
        // file on the desktop forcing a one step update, for testing
        private const string FORCE_ONE_STEP_UPDATE = "ForceOTAU.1";

        // file on the desktop forcing a two step update, for testing
        private const string FORCE_TWO_STEP_UPDATE = "ForceOTAU.2";

        // the force files' paths on the desktop
        private static string m_strDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        /// <summary>
        /// The paths are built once, but File.Exists runs on every version check, so creating or
        /// deleting a force file takes effect on the next check without a restart.
        /// </summary>
        private static string m_strForceOneStepUpdatePath = m_strDesktopPath + "\\" + FORCE_ONE_STEP_UPDATE;
        private static string m_strForceTwoStepUpdatePath = m_strDesktopPath + "\\" + FORCE_TWO_STEP_UPDATE;

        // The enum values are bit values, so the update types can be combined
        private enum EUpdateType
        {
            Nothing = 0,        // no update required
            App = 1,            // IMU firmware app update
            Boot = 2,           // IMU firmware boot update
            /// <summary>
            /// Both is App | Boot, so the bit tests in the path getters pick up both firmware files
            /// for the first step.
            /// </summary>
            Both = 3,           // boot and app update, done in two steps
        }

        // member holds firmware update required types
        private EUpdateType m_nUpdateType;
        
        // member holds flag to stop polling
        private bool m_IsUpdateRunning;
        
        // member can be used by update status handler to determine Nx is needed reset to continue second step
        private int m_nCurrentUpdate;
        
        // member will help to give 40 sec, after first update to reset the nx
        private Timer m_IMUResetTimer;

        // set once the nx has been reset after the first step
        private bool m_IsIMUReset;

        // member to hold Timer for IMU update polling
        private ImuUpdateStatusTimer m_UpdateStatus;

        // reads the app and boot firmware files beside the program
        private NxIMUFirmwareReader m_ImuFirmwareReader = new NxIMUFirmwareReader();

        // OTAU Progress dialogue box
        private ImuUpdateProgress m_ImuUpdateProgressDlg;

        // OTAU Message dialogue box
        private ImuUpdateMsg m_ImuUpdateMsgDlg;

        // member holding update start time, set when the status polling starts
        private DateTime m_UpdateStartTime = DateTime.Now;

        // the update message is shown only when no update is running and an update is required
        public bool ShouldShowUpdateMsg()
        {
            // The && keeps GetRequiredUpdates, which zeroes m_nCurrentUpdate, from running while
            // an update is in progress.
            return !IsUpdateRunning() && IsUpdateRequired();
        }

        // the running flag is cleared once the update has timed out
        private bool IsUpdateRunning()
        {
            // Checked first so that after five minutes a stalled update no longer blocks a new
            // one; this getter can therefore change m_IsUpdateRunning.
            if (IsUpdateTimedOut())
            {
                m_IsUpdateRunning = false;
            }

            if (m_IsUpdateRunning)
            {
                AppHelper.LogAppend("OTAU is already running.");
            }

            return m_IsUpdateRunning;
        }

        // an update in progress times out after 5 minutes
        private bool IsUpdateTimedOut()
        {
            // false in cases when time count is not reached, and not running
            bool bIsUpdateTimedOut = false;
            
            // if update is running check, or time is not reached
            if(IsUpdateInProgress())
            {
                // use timespan to check with total counts
                bIsUpdateTimedOut = (DateTime.Now - m_UpdateStartTime >= TimeSpan.FromMinutes(5));
            }

            return bIsUpdateTimedOut;
        }

        // update is in progress while running and either no progress dialog exists yet or it is still running
        private bool IsUpdateInProgress()
        {
            bool bIsUpdateInProgress = false;

            if (m_IsUpdateRunning)
            {
                // Before the progress dialog exists, a running update counts as in progress, so
                // the timeout also covers an update that never sends progress data.
                bIsUpdateInProgress = (m_ImuUpdateProgressDlg == null);
                // check if dlg is already showing
                if (m_ImuUpdateProgressDlg != null)
                {
                    // ask the progress dialogue whether it is still running
                    bIsUpdateInProgress = m_ImuUpdateProgressDlg.IsRunning();
                }
            }

            return bIsUpdateInProgress;
        }

        // an update is required when at least one step is needed
        private bool IsUpdateRequired()
        {
            // return if not in update
            if (GetRequiredUpdates() <= 0)
            {
                 return false;
            }
            return true;
        }

        // set the rest of the updates flags
        private int GetRequiredUpdates()
        {
            // Boot is read first and the app result is OR-ed in, e.g. Boot (2) | App (1) gives
            // Both (3), two steps.
            m_nUpdateType = GetBootFirmwareUpdate();

            m_nUpdateType |= GetAppFirmwareUpdate();

            // The step count starts from zero here; UpdateFirmware raises it to 1 when the first
            // step is fired.
            m_nCurrentUpdate = 0;

            AppHelper.LogAppend(string.Format("{0} OTAU {1} step (s) update required.", "MiroRen", GetTotalUpdatesRequired()));

            return GetTotalUpdatesRequired();
        }

        // member to read the app version, and see if application firmware need to be updated
        private EUpdateType GetAppFirmwareUpdate()
        {
            // The force flag is only the starting value; a version check that wants an update
            // replaces it with App, and the OR in GetRequiredUpdates combines it with the boot
            // side.
            EUpdateType updType = GetForceUpdateFlag();

            // get the Firmware actual app version
            NxIMUDevice.IMUFirmwareAppVersion appVersions = NxIMUDevice.GetIMUFirmwareAppVersion();
            AppHelper.LogAppend(string.Format("{0} OTAU IMU App Version = {1}v{2} ", "MiroRen", appVersions.m_nAppMajorVersion, appVersions.m_nAppMinorVersion));

            // use the firmware reader to check if app needs to be updated
            if (m_ImuFirmwareReader.ShouldUpdateApplication(appVersions.m_nAppMajorVersion, appVersions.m_nAppMinorVersion))
            {
                updType = EUpdateType.App; 
            }

            return updType;
        }

        // getting member to get a flag from Desktop
        private EUpdateType GetForceUpdateFlag()
        {
            EUpdateType updType = EUpdateType.Nothing;

            // set the update type for app update for debugging/testing
            if (File.Exists(m_strForceOneStepUpdatePath))
            {
                // The one-step file wins when both force files exist.
                updType = EUpdateType.App;
            }
            else if(File.Exists(m_strForceTwoStepUpdatePath))
            {
                updType = EUpdateType.Both;
            }

            return updType;
        }

        // member to read the boot version, and see if boot firmware need to be updated
        private EUpdateType GetBootFirmwareUpdate()
        {
            // The reader is asked about the boot loader only once it is initialized; otherwise
            // only the force flag counts.
            EUpdateType updType = GetForceUpdateFlag();

            // get the Firmware boot version
            NxIMUDevice.IMUFirmwareBootVersion bootVersions = NxIMUDevice.GetIMUFirmwareBootVersion();
            AppHelper.LogAppend(string.Format("{0} OTAU IMU Boot Version = {1}v{2} ", "MiroRen", bootVersions.m_nBootMajorVersion, bootVersions.m_nBootMinorVersion));

            // use the firmware reader to check if boot loader needs to be updated
            if (m_ImuFirmwareReader.IsInitialized() && m_ImuFirmwareReader.ShouldUpdateBootLoader(bootVersions.m_nBootMajorVersion, bootVersions.m_nBootMinorVersion))
            {
                updType = EUpdateType.Boot;
            }

            return updType;
        }

        // count of update steps based on the update types
        private int GetTotalUpdatesRequired()
        {
            if (m_nUpdateType == EUpdateType.Nothing)
            {
                return 0;
            }

            // a single update type needs one step
            else if(m_nUpdateType != EUpdateType.Both)
            {
                // App or Boot alone is one step; only Both (3) makes two.
                return 1;
            }

            // Boot/App Both 2 step updates required
            return 2;
        }

        private bool AreBothUpdateRequired()
        {
            return (GetTotalUpdatesRequired() == 2);
        }

        // getting the updates that are required and asking nx to start the firmware update
        public void UpdateFirmware()
        {
            // A second call while an update is running is taken as the device reconnecting, which
            // may end the wait between the two steps.
            if (IsUpdateRunning())
            {
                HandleNxTrackerConnected();
                return;
            }

            // want to know which firmware paths needed update
            string strApp = GetAppFirmwarePath();
            string strBoot = GetBootFirmwarePath();

            // With no update type set, or no firmware path returned, both strings are empty and
            // nothing is started.
            if ((strApp.Length > 0) || (strBoot.Length > 0))
            {
                // asking device to update firmware and based on return value log messages and fire events
                if (NxIMUDevice.UpdateFirmware(strApp, strBoot))
                {
                    AppHelper.LogAppend("OTAU Started updating firmware...");

                    // setting the current status flag
                    m_nCurrentUpdate++;
                    // The count must already be 1 when polling starts, as the status handlers use
                    // it to tell the first step from the second.
                    StartQueryingUpdateStatus();
                }
                else
                {
                    AppHelper.LogAppend("OTAU Could not fire first step of OTAU, may be RCF exception occurred or IMU is not connected...");

                    // reset the all the boolean logic as update has terminated
                    ResetAfterUpdateDone();
                }
            }
        }

        // when the nx reconnects after the first of two steps, mark the device as reset
        // and fire the reset timer at once
        public void HandleNxTrackerConnected()
        {
            // Only the wait between the two steps reacts; any other reconnect is ignored here.
            if (IsDeviceResetAfterFirstUpdate())
            {
                // Set before the timer fires so OnIMUResetTimedEvent takes the second-step path.
                m_IsIMUReset = true;

                // The timer exists only between the first step's success and its callback;
                // Change(0, Infinite) runs that callback once, at once, on a thread-pool thread.
                if (m_IMUResetTimer != null)
                {
                    // fire the timer now instead of waiting the 40 sec
                    m_IMUResetTimer.Change(0, Timeout.Infinite);
                }
            }
        }

        private bool IsDeviceResetAfterFirstUpdate()
        {
            // True from the first step being fired until the second is fired, i.e. step 1 of 2.
            return (m_IsUpdateRunning && AreBothUpdateRequired() && (m_nCurrentUpdate == 1));
        }

        private string GetAppFirmwarePath()
        {
            // a bit test, as Both holds App and Boot
            string strApp = "";
            if ((EUpdateType.App & m_nUpdateType) != 0)
            {
                // try getting firmware app update path
                strApp = m_ImuFirmwareReader.GetAppFirmwarePath();
            }
            return strApp;
        }

        // same as above
        private string GetBootFirmwarePath()
        {
            // a bit test, as Both holds App and Boot
            string strBoot = "";
            if ((EUpdateType.Boot & m_nUpdateType) != 0)
            {
                // try getting firmware boot update path
                strBoot = m_ImuFirmwareReader.GetBootFirmwarePath();
            }

            return strBoot;
        }

        // start querying update status
        private void StartQueryingUpdateStatus()
        {
            // remove the old update status event, just a safe play
            if(m_UpdateStatus != null)
            {
                // Unsubscribing before subscribing again keeps one handler attached when the same
                // timer object is reused for a later update.
                m_UpdateStatus.Stop();
                m_UpdateStatus.ImuUpdateStatusChanged -= new ImuUpdateStatusTimer.ImuUpdateStatusChangedDelegate(ImuUpdateStatusChanged);
            }

            // start ImuUpdateStatusTimer to fire events
            if (m_UpdateStatus == null)
            {
                m_UpdateStatus = new ImuUpdateStatusTimer();
            }

            // start the timer to execute query status
            if (m_UpdateStatus != null)
            {
                m_UpdateStatus.ImuUpdateStatusChanged += new ImuUpdateStatusTimer.ImuUpdateStatusChangedDelegate(ImuUpdateStatusChanged);
                m_UpdateStatus.Start();
            }

            // Set the Update flags here
            m_IsUpdateRunning = true;
            // Start of the five-minute window checked by IsUpdateTimedOut.
            m_UpdateStartTime = DateTime.Now;
        }

        // Handle the callback function when get update status from the firmware
        private void ImuUpdateStatusChanged(ImuUpdateStatusTimer imuUpdateStatus, NxIMUDevice.ImuUpdateStatus updateStatus)
        {
            // on invalid state stop polling and clear the running flag
            if (imuUpdateStatus.IsInvalidState())
            {
                // The status is still dispatched below after polling has stopped.
                m_IsUpdateRunning = false;
                m_UpdateStatus.Stop();
            }

            // eNxUnknown is handled as a failure; any state not listed counts as progress.
            switch ((ImuUpdateState)updateStatus.m_nState)
            {
                case ImuUpdateState.eNxUpdateFailed:

                    HandleUpdateFailed();

                    break;

                case ImuUpdateState.eNxUpdateStopped:

                    HandleUpdateStopped();
            
                    break;

                case ImuUpdateState.eNxUpdateSucceeded:

                    HandleUpdateSucceeded();

                    break;

                case ImuUpdateState.eNxRecoveryFailed:

                    AppHelper.LogAppend(string.Format("{0} OTAU Recovery failed.", "MiroRen"));
                    break;

                case ImuUpdateState.eNxRecoverySucceeded:

                    AppHelper.LogAppend(string.Format("{0} OTAU Recovery succeeded.", "MiroRen"));
                    break;

                case ImuUpdateState.eNxResetDevice:

                    HandleResetDevice();

                    break;

                case ImuUpdateState.eNxUnknown:

                    HandleUpdateFailed();

                    break;

                default:

                    HandleUpdateProgress(ref updateStatus);

                    break;
            }
        }

        // update failed: tell the message dialog, then show it on the progress dialog or in a message
        private void HandleUpdateFailed()
        {
            // stop the update first and the update failed condition is handled
            m_UpdateStatus.Stop();

            // let update msg dialog know that the update failed
            if (m_ImuUpdateMsgDlg != null)
            {
                // The pair-required message may still be open; it is told first so its outcome can
                // tell a failure from a user cancel.
                m_ImuUpdateMsgDlg.ImuUpdateFailed();
            }

            // no progress dialog created, the update failed before any progress
            if (m_ImuUpdateProgressDlg == null)
            {
                // Without a progress dialog the failure is shown as a modal message and the
                // running state is reset there; with one, the reset happens when that dialog is
                // closed.
                UpdateFailedWithoutProgress();
            }
            else
            {
                // let progress dialog know, it's updae failed
                AppHelper.LogAppend(string.Format("{0} OTAU failed, display it to progress dlg.", "MiroRen"));

                // update progress dialog to show failed
                m_ImuUpdateProgressDlg.updateProgress(ImuUpdateProgress.UpdateProgressState.Failed);

                AppHelper.DisplayBluetoothSettings();
            }
        }

        // common part while reported update failed msg
        private void UpdateFailedWithoutProgress()
        {
            AppHelper.LogAppend(string.Format("{0} OTAU failed, without progress dialog.", "MiroRen"));

            if (ImuUpdateMsg.ShowDialog(AppHelper.GetResource("IMU_UPDATE_Fail"), ImuUpdateMsg.ImuUpdateDlgType.OkHelp))
            {
                AppHelper.LogAppend(string.Format("{0} OTAU failed, User pressed okay on failed message.", "MiroRen"));
                AppHelper.DisplayBluetoothSettings();
            }

            // reset the all the boolean logic as update has terminated
            ResetAfterUpdateDone();
        }

        // common part while reported update stopped msg
        private void HandleUpdateStopped()
        {
            AppHelper.LogAppend(string.Format("{0} OTAU stopped.", "MiroRen"));

            // ShowDialog blocks until the user answers; the reset follows either way.
            if (ImuUpdateMsg.ShowDialog(AppHelper.GetResource("IMU_UPDATE_Cancel"), ImuUpdateMsg.ImuUpdateDlgType.OkHelp))
            {
                AppHelper.DisplayBluetoothSettings();
            }

            // reset the all the boolean logic as update has been canceled
            ResetAfterUpdateDone();
        }

        // reseting boolean and counter once the update has ended
        private void ResetAfterUpdateDone()
        {
            // m_nUpdateType is kept; the next GetRequiredUpdates sets it again.
            m_nCurrentUpdate = 0;
            m_IsUpdateRunning = false;
        }

        // common part while reported update succeeded
        private void HandleUpdateSucceeded()
        {
            if (m_ImuUpdateProgressDlg != null)
            {
                // seeing if it's first update or second update
                if (IsFirstUpdateSucceeded())
                {
                    HandleFirstUpdateSucceeded();
                }
                else
                {
                    // show the update as completed
                    m_ImuUpdateProgressDlg.updateProgress(ImuUpdateProgress.UpdateProgressState.Completed);

                    // update completed, stop polling the status
                    m_UpdateStatus.Stop();

                    AppHelper.LogAppend(string.Format("{0} OTAU succeeded.", "MiroRen"));
                }
            }
        }

        // first of two update steps has succeeded
        public bool IsFirstUpdateSucceeded()
        {
            // Step 1 of 2: the first step, app and boot together, has just finished.
            return (AreBothUpdateRequired() && (m_nCurrentUpdate == 1));
        }

        // start waiting for the device reset before the second step
        private void HandleFirstUpdateSucceeded()
        {
            // reset the IsIMUReset flag, it is set again when the nx reconnects
            m_IsIMUReset = false;

            // give the user 40 sec to reset the device
            m_IMUResetTimer = new Timer(new TimerCallback(OnIMUResetTimedEvent), this, (int)TimeSpan.FromSeconds(40).TotalMilliseconds, Timeout.Infinite);

            // The one-shot timer just created fires after 40 000 ms unless
            // HandleNxTrackerConnected fires it early; its callback runs off the UI thread.
            m_ImuUpdateProgressDlg.updateProgress(ImuUpdateProgress.UpdateProgressState.FirstStepCompleted);
            AppHelper.LogAppend(string.Format("{0} OTAU first step succeeded, second step started.", "MiroRen"));
        }

        // fires after 40 sec or as soon as the nx reconnects;
        // without a device reset the update fails
        private void OnIMUResetTimedEvent(object source)
        {
            // complete first step update by firing 2nd updates
            if (m_IsIMUReset)
            {
                // The second step sends only the app firmware file; the boot part went with the
                // first step.
                FireSecondUpdate();
            }
            else
            {
                // Begin Invoke is required as all the IMU update have been started from dispatcher and need to marshall this event as well
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        FailUpdate();
                    }));
            }

            // the timer is used once
            m_IMUResetTimer.Dispose();
            // Cleared so HandleNxTrackerConnected does not touch a disposed timer.
            m_IMUResetTimer = null;
        }

        // OTAU second update fire
        private void FireSecondUpdate()
        {
            if (NxIMUDevice.UpdateFirmware(m_ImuFirmwareReader.GetAppFirmwarePath(), ""))
            {
                // The count becomes 2, which IsAboutToStartSecondUpdate and the "2/2" progress
                // label read.
                m_nCurrentUpdate++;

                m_IsIMUReset = false;

                AppHelper.LogAppend("OTAU User reset the Nx Tracker Second step started...");
            }
            else
            {
                AppHelper.LogAppend("OTAU Could not fire second step of OTAU. Update Firmware call for Second update failed...");

                // reset the all the boolean logic as update has terminated
                ResetAfterUpdateDone();
            }
        }

        // handle simulated failed update
        public void FailUpdate()
        {
            NxIMUDevice.ImuUpdateStatus updateStatus;

            if (IsProgressDlgRunning())
            {
                // A progress dialog still open means the user waited without resetting, reported
                // as failed; a closed one means the user canceled, reported as stopped. Percent 0
                // draws no progress.
                updateStatus = new NxIMUDevice.ImuUpdateStatus((uint)ImuUpdateState.eNxUpdateFailed, 0);
                AppHelper.LogAppend("OTAU Could not complete second step as user did not reset device.");
            }
            else
            {
                updateStatus = new NxIMUDevice.ImuUpdateStatus((uint)ImuUpdateState.eNxUpdateStopped, 0);
                AppHelper.LogAppend("OTAU Could not complete second step as user canceled at second step i.e. when reset device asked.");
            }

            // let the callback know for the change in status, and handle from there
            ImuUpdateStatusChanged(m_UpdateStatus, updateStatus);
        }

        private bool IsProgressDlgRunning()
        {
            return (m_ImuUpdateProgressDlg != null) && (m_ImuUpdateProgressDlg.IsRunning());
        }

        // handle the device reset request
        private void HandleResetDevice()
        {
            // on the first step ask the user to pair the device
            if (m_nCurrentUpdate == 1)
            {
                // A count of 1 covers both a single-step update and the first of two steps.
                AppHelper.LogAppend(string.Format("{0} OTAU Pair Required for first step or single step.", "MiroRen"));

                // Begin Invoke is required as all the IMU update have been started from dispatcher and need to marshall this event as well
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ShowPairRequiredMsg();
                }));
            }
            else
            {
                // the second step is handled by the reset timer
                AppHelper.LogAppend(string.Format("{0} OTAU got Reset Device status for second step of OTAU.", "MiroRen"));
            }
        }

        // common part to show pair required while system trying to reset
        private void ShowPairRequiredMsg()
        {
            try
            {
                m_ImuUpdateMsgDlg = new ImuUpdateMsg(AppHelper.GetResource("IMU_UPDATE_PairRequired"), ImuUpdateMsg.ImuUpdateDlgType.OkCancel);
                m_ImuUpdateMsgDlg.Owner = Application.Current.MainWindow;

                AppHelper.LogAppend(string.Format("{0} OTAU Displayed pair required dialog.", "MiroRen"));
                // ShowDialog blocks; m_ImuUpdateMsgDlg stays set while it is open so the failure
                // and paired handlers can reach it.
                bool? result = m_ImuUpdateMsgDlg.ShowDialog();

                // ShowDialog returns false or null on cancel; only true counts as Ok.
                if (result == true)
                {
                    // show the Bluetooth settings so the user can pair the device
                    AppHelper.LogAppend(string.Format("{0} OTAU User selected Ok on pair required dialog.", "MiroRen"));
                    AppHelper.DisplayBluetoothSettings();
                }
                // canceled on this message while the update has not failed
                else if(!m_ImuUpdateMsgDlg.IsImuUpdateFailed())
                {
                    CancelUpdate();
                }

                // the update has failed meanwhile
                else
                {
                    ResetAfterUpdateDone();
                }

                // Cleared so later handlers no longer notify a closed dialog.
                m_ImuUpdateMsgDlg = null;
            }
            catch (Exception)
            {
                // Exceptions from the dialog are logged and go no further than this dispatcher
                // callback.
                AppHelper.LogAppend(string.Format("{0} OTAU Display pair required dialog failed!", "MiroRen"));
            }
        }

        // Cancel Update firmware called form the progress dialogue
        public void CancelUpdate()
        {
            // A true result only means the cancel request was sent.
            if (NxIMUDevice.CancelUpdateFirmware())
            {
                AppHelper.LogAppend("OTAU Send request to cancel update firmware...");
            }
            else
            {
                AppHelper.LogAppend("OTAU Could not cancel update firmware...");
            }
        }

        // handle the common update progress block
        private void HandleUpdateProgress(ref NxIMUDevice.ImuUpdateStatus updateStatus)
        {
            // data exchange is confirmed
            if (updateStatus.m_fPercentCompleted > 0)
            {
                // Launch Progress Dlg for the first data
                if (m_ImuUpdateProgressDlg == null)
                {
                    // The first sample with data posts the dialog's creation and is not drawn; the
                    // dialog shows the samples that follow.
                    HandleProgressOfFirstUpdate();
                    return;
                }
                // set the second step label before progress
                if (IsAboutToStartSecondUpdate())
                {
                    // Relabels for the second step, e.g. "2/2"; this repeats for each progress
                    // sample of that step.
                    m_ImuUpdateProgressDlg.SetLabel(GetUpdateProgressLblTxt());
                }

                // update progress dialog progress value.
                m_ImuUpdateProgressDlg.updateProgress(updateStatus.m_fPercentCompleted);
            }
        }

        // handling common part
        private void HandleProgressOfFirstUpdate()
        {
            AppHelper.LogAppend(string.Format("{0} OTAU Sending data, posted show progress dialog.", "MiroRen"));

            // Begin Invoke is required as all the IMU update have been started from dispatcher and need to marshall this event as well
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ShowImuUpdateProgressDialog();
                }));
        }


        // show the progress dialog and handle its result
        private void ShowImuUpdateProgressDialog()
        {
            try
            {
                // Several posts from HandleProgressOfFirstUpdate can arrive before the first
                // dialog is shown; this check keeps it to one dialog.
                if (m_ImuUpdateProgressDlg == null)
                {
                    // let the pair required message know the device is paired
                    if (m_ImuUpdateMsgDlg != null)
                    {
                        m_ImuUpdateMsgDlg.ImuUpdatePaired();
                    }

                    PrepareUpdateProgressDlg();

                    // Blocks until the dialog closes. False means the user canceled; true or null
                    // ends the update here.
                    bool? result = m_ImuUpdateProgressDlg.ShowDialog();
                    if(result == false)
                    {
                        CancelUpdate();
                    }
                    else
                    {
                        ResetAfterUpdateDone();
                        AppHelper.LogAppend(string.Format("{0} OTAU progress dialog closed with true.", "MiroRen"));
                    }

                    // Cleared so the next update opens a new dialog and IsUpdateInProgress treats
                    // a running update as in progress again.
                    m_ImuUpdateProgressDlg = null;
                }
            }
            catch (Exception)
            {
                AppHelper.LogAppend(string.Format("{0} OTAU Failed to show progress dialog!", "MiroRen"));
            }
        }

        // preparing dialog dispaly with property
        private void PrepareUpdateProgressDlg()
        {
            m_ImuUpdateProgressDlg = new ImuUpdateProgress();
            m_ImuUpdateProgressDlg.Owner = Application.Current.MainWindow; 


            m_ImuUpdateProgressDlg.SetLabel(GetUpdateProgressLblTxt());

            AppHelper.LogAppend(string.Format("{0} OTAU Displayed progress dialog.", "MiroRen"));
        }

        // second of two update steps has been fired
        public bool IsAboutToStartSecondUpdate()
        {
            // Step 2 of 2: the second step has been fired.
            return (AreBothUpdateRequired() && (m_nCurrentUpdate == 2));
        }

        public string GetUpdateProgressLblTxt()
        {
            // Only a two-step update gets a step counter in the label, e.g. "1/2" then "2/2"; a
            // single step passes an empty string.
            return string.Format(AppHelper.GetResource("IMU_UPDATE_InProgress"), (GetTotalUpdatesRequired() > 1) ? (string.Format("{0}/{1}", m_nCurrentUpdate, GetTotalUpdatesRequired())) : (""));
        }
    }
}
