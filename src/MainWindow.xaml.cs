/*
 * Links the main window's controls to the audio library. The constructor ties the power toggle to
 * the API and subscribes to audio-device, jack-sense, tracker and product-key events. It also
 * prepares a 100 ms camera-preview timer. ShowLicence alone decides whether the power toggle and
 * the tracker panel are enabled, by combining the licence state with the m_NxDisabled flag set by
 * the audio-device event. Choosing camera or IMU tracking changes which panels show and starts or
 * stops the preview timer. Most handlers catch their exceptions and pass them to
 * AppHelper.ErrorHandler, which only logs them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using MaxxAudioPro;
using WelmeTia.Dialogs;

namespace WelmeTia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private NxTracking.NxTracker m_NxTracker;
        private NxAudioDeviceState m_NxAudioDeviceState;
        private NxJackSenseState m_NxJackSenseState;
        private NxTracking.CameraPreviewImage m_CameraPreviewImage;
        private DispatcherTimer m_PreviewTimer;
        /// <summary>
        /// This is set only by the audio-device event, so until that event fires a licensed user
        /// gets an enabled power toggle.
        /// </summary>
        private bool m_NxDisabled = false;

        public MainWindow()
        {
            InitializeComponent();

            // One try covers the whole setup, so a failure partway leaves the later fields null.
            // Handlers that use those fields then throw into their own catch, which logs.
            try
            {
                APIConnector.LoadControlValueType(tglPower, APIValueType.NXPower);

                m_NxAudioDeviceState = new NxAudioDeviceState();
                m_NxAudioDeviceState.ValueChanged += NxAudioDeviceState_ValueChanged;

                m_NxJackSenseState = new NxJackSenseState();
                m_NxJackSenseState.ValueChanged += NxJackSenseState_ValueChanged;
                // The handler is called once by hand so the headphone label shows the current jack
                // state before any change event arrives.
                NxJackSenseState_ValueChanged(m_NxJackSenseState, m_NxJackSenseState.Value);

                m_NxTracker = new NxTracking.NxTracker();
                m_NxTracker.TrackerStatusChanged += NxTracker_TrackerStatusChanged;
                m_NxTracker.TrackerHeadChanged += NxTracker_TrackerHeadChanged;

                m_CameraPreviewImage = new NxTracking.CameraPreviewImage();
                m_PreviewTimer = new DispatcherTimer();
                m_PreviewTimer.Tick += PreviewTimer_Tick;
                // At 100 ms the preview is polled about ten times a second, and the timer runs
                // only after SetTrackerType starts it.
                m_PreviewTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);

                ProductKey.VerifyKeyCompleted += ProductKey_VerifyKeyCompleted;
                // This sets the licence label and the enabled state from the stored licence. It
                // runs again after each audio-device change and after a verified key.
                ShowLicence();
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        // the power and tracker controls work only while the program is activated or in its trial
        private void ShowLicence()
        {
            int days = ProductKey.TrialDays();
            bool activated = ProductKey.IsActivated;
            // For example, an unactivated program with 3 trial days left is licensed and shows the
            // trial text with 3. With 0 or fewer days it shows the trial-ended text and disables
            // both controls.
            bool licensed = activated || days > 0;

            if (activated)
            {
                lblLicence.Content = AppHelper.GetResource("Activation_Activated_Text");
            }
            else if (days > 0)
            {
                lblLicence.Content = string.Format(AppHelper.GetResource("Activation_TrialDays_Text"), days);
            }
            else
            {
                lblLicence.Content = AppHelper.GetResource("Activation_TrialEnded_Text");
            }

            // The power toggle needs both a licence and a zero audio-device state, while the
            // tracker panel needs only the licence.
            tglPower.Disabled = !licensed || m_NxDisabled;
            pnlTracker.IsEnabled = licensed;
        }

        private void NxAudioDeviceState_ValueChanged(IWavesControlInt sender, int value)
        {
            try
            {
                // Any nonzero value counts as disabled.
                m_NxDisabled = value != 0;
                ShowLicence();
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        private void NxJackSenseState_ValueChanged(IWavesControlInt sender, int value)
        {
            try
            {
                // Any nonzero jack-sense value shows the connected text.
                lblHeadphones.Content = AppHelper.GetResource(value != 0 ? "Headphones_Connected_Text" : "Headphones_Disconnected_Text");
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        private void rbCamera_Checked(object sender, RoutedEventArgs e)
        {
            SetTrackerType(NxTracking.TrackerType.TrackerCamera);
        }

        private void rbIMU_Checked(object sender, RoutedEventArgs e)
        {
            SetTrackerType(NxTracking.TrackerType.TrackerIMU);
        }

        private void SetTrackerType(NxTracking.TrackerType type)
        {
            try
            {
                bool isCamera = type == NxTracking.TrackerType.TrackerCamera;
                imgPreview.Visibility = isCamera ? Visibility.Visible : Visibility.Collapsed;
                // The camera error label copies the preview's visibility, so both hide together in
                // IMU mode.
                lblCameraError.Visibility = imgPreview.Visibility;
                pnlImuDevice.Visibility = isCamera ? Visibility.Collapsed : Visibility.Visible;
                // Frames are polled only in camera mode, and stopping the timer in IMU mode ends
                // reads that nothing would show.
                if (isCamera)
                {
                    m_PreviewTimer.Start();
                }
                else
                {
                    m_PreviewTimer.Stop();
                }
                // The panels switch before the tracker call. If that call throws, the window
                // already shows the new mode while the error goes to the log.
                m_NxTracker.SetTrackerType(type);
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        private void NxTracker_TrackerStatusChanged(NxTracking.NxTracker tracker)
        {
            try
            {
                lblTrackerStatus.Content = string.Format("{0}: {1}", tracker.Name, tracker.Status);
                // The IMU device label is re-read on each status change, but only while IMU
                // tracking is selected.
                if (tracker.Type == NxTracking.TrackerType.TrackerIMU)
                {
                    ShowImuDevice();
                }
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        private void NxTracker_TrackerHeadChanged(float[] values)
        {
            try
            {
                // Values are joined with two spaces in array order, so {1.5, 0, -2} becomes "1.5
                // 0  -2", with the decimal mark taken from the current culture.
                lblTrackerHead.Content = string.Join("  ", values);
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        private void cmdSweetSpot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                m_NxTracker.SweetSpot();
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        private void PreviewTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                NxTracking.CameraPreviewImage.PreviewImage image = m_CameraPreviewImage.GetPreviewImage();
                imgPreview.Source = image.Source;
                // An empty string clears the label on success. Any other code is placed into the
                // localised camera error message.
                lblCameraError.Content = image.ErrorCode == NxTracking.CameraPreviewImage.CameraErrorCode.ERROR_CODE_SUCCESS ? "" :
                    string.Format(AppHelper.GetResource("Camera_Error_Text"), image.ErrorCode);
            }
            catch (Exception ex)
            {
                // Stopping on the first failure keeps a broken camera from logging an error every
                // 100 ms, and choosing camera again restarts the timer.
                m_PreviewTimer.Stop();
                AppHelper.ErrorHandler(ex, true);
            }
        }

        private void ShowImuDevice()
        {
            // This method has no try of its own and relies on its callers' catch blocks.
            int index = NxIMUDevice.GetIMUDevice();
            List<NxIMUDevice.IMUDevice> devices = NxIMUDevice.GetIMUDeviceList();
            // An index outside the list, such as a negative one, gives an empty name instead of an
            // exception. The BLEName char array is turned into a string and its trailing NUL
            // padding is stripped.
            string name = index >= 0 && index < devices.Count ? new string(devices[index].BLEName).TrimEnd('\0') : "";
            lblImuDevice.Content = string.Format(AppHelper.GetResource("IMU_Device_Text"), name, NxIMUDevice.GetIMUDeviceBatteryLevel());
        }

        private void cmdRename_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The new name goes to the device at the current index, and the label is then
                // re-read to show the result.
                NxIMUDevice.SetIMUDeviceName(NxIMUDevice.GetIMUDevice(), txtImuName.Text);
                ShowImuDevice();
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        private void cmdIdentify_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                NxIMUDevice.SetIMUDeviceIdentify(NxIMUDevice.GetIMUDevice());
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        private void cmdCalibrate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                NxIMUDevice.SetIMUDeviceAutoCalibration(NxIMUDevice.GetIMUDevice());
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        private void cmdActivate_Click(object sender, RoutedEventArgs e)
        {
            // Only the key is passed here, and the outcome is handled in
            // ProductKey_VerifyKeyCompleted.
            ProductKey.VerifyKeyAsync(txtKey.Text);
        }

        private void ProductKey_VerifyKeyCompleted(ProductKey.VerifyStatus status)
        {
            try
            {
                // The key starts as the invalid-key message, so any status not named below shows
                // that text.
                string key = "Activation_InvalidKey_Text";
                switch (status)
                {
                    case ProductKey.VerifyStatus.Verified:
                        // Only a verified key stores the activation and refreshes the licence
                        // state, and the return skips the message box.
                        ProductKey.SetActivated(true);
                        ShowLicence();
                        return;
                    case ProductKey.VerifyStatus.ConnectionError:
                        key = "Activation_NoInternet_Text";
                        break;
                    case ProductKey.VerifyStatus.MaxActivations:
                        key = "Activation_MaxActivations_Text";
                        break;
                    case ProductKey.VerifyStatus.ServerError:
                        key = "Activation_ServerError_Text";
                        break;
                }
                AppHelper.ShowMsgBox(AppHelper.GetResource(key), MsgBox.MsgBoxType.OK);
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        private void cmdBuyNow_Click(object sender, RoutedEventArgs e)
        {
            ProductKey.OpenBuynow();
        }

        private void cmdAbout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog is modal and owned by this window, so it stays in front and blocks
                // the main window until closed.
                new About() { Owner = this }.ShowDialog();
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
                new Update() { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }
    }
}
