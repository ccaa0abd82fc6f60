/*
 * Provides head-tracking data to the app from two kinds of source, a camera and an IMU device, and
 * also reads a camera preview frame from a named shared-memory map. CameraPreviewImage reads that
 * map as three back-to-back blocks: a bitmap header, a camera info record, then raw pixels. The
 * head and status meters come in pairs. Camera meters are fed by APIConnector through
 * SetMeterValues, while IMU meters poll NxIMUDevice on DispatcherTimers. NxTracker owns one status
 * meter and one head meter, forwards their events as TrackerStatusChanged and TrackerHeadChanged,
 * and turns each tracking state into a localized name and status text. Every meter raises events
 * only between its Start and Stop calls.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WelmeTia.Dialogs;

namespace WelmeTia
{
    /// <summary>
    /// Container type whose nested classes make up the whole tracking feature; it holds no state of
    /// its own.
    /// </summary>
    public class NxTracking
    {
        /// <summary>
        /// Every read reopens the shared map by name, so each call sees the latest frame the
        /// producer has written, and a missing map surfaces as an exception to the caller.
        /// </summary>
        public class CameraPreviewImage
        {
            #region BITMAPINFOHEADER

            /// <summary>
            /// Mirrors the Win32 BITMAPINFOHEADER layout; with default sequential layout and no
            /// padding its marshalled size is 40 bytes, and that size sets where the later blocks
            /// in the shared map begin.
            /// </summary>
            public struct BitmapInfoHeader
            {
                public uint biSize;
                public Int32 biWidth;
                public Int32 biHeight;
                public UInt16 biPlanes;
                public UInt16 biBitCount;
                public uint biCompression;
                public uint biSizeImage;
                public Int32 biXPelsPerMeter;
                public Int32 biYPelsPerMeter;
                public uint biClrUsed;
                public uint biClrImportant;

                /// <summary>
                /// Stores the marshalled size of the struct, which is 40, in biSize, as the Win32
                /// header convention expects.
                /// </summary>
                public void Init()
                {
                    biSize = (uint)Marshal.SizeOf(this);
                }
            }

            #endregion

            #region CAMERA INFO

            /// <summary>
            /// Codes after SUCCESS take implicit values 1 through 5, in declaration order; a stored
            /// value outside the listed ones casts to an unnamed enum value rather than failing.
            /// </summary>
            public enum CameraErrorCode
            {
                ERROR_CODE_UNKNOWN = -1,
                ERROR_CODE_SUCCESS = 0,
                ERROR_CODE_CAMERA_IN_USE,
                ERROR_CODE_DEVICE_IS_DETACHED,
                ERROR_CODE_MEDIATYPE_NOT_SUPPORTED,
                ERROR_CODE_CAMERA_NOT_AVAILABLE,
                ERROR_CODE_CAMERA_IS_UNINITIALIZED
            };

            /// <summary>
            /// Five uints, 20 bytes when marshalled; only ErrorCode is read by this code, and it is
            /// cast to CameraErrorCode.
            /// </summary>
            public struct CameraInfo
            {
                public uint ErrorCode;
                public uint Data2;
                public uint Data3;
                public uint Data4;
                public uint Data5;
            }

            #endregion

            #region PREVIEW IMAGE

            /// <summary>
            /// The fixed frame geometry, 640 by 480 with 3 bytes per pixel, fixes the pixel block
            /// at 921600 bytes for every read.
            /// </summary>
            public struct PreviewImage
            {
                public const int Width = 640;
                public const int Height = 480;
                public const int Channels = 3;
                public BitmapSource Source;
                public CameraErrorCode ErrorCode;
            }

            #endregion

            #region CODE

            /// <summary>
            /// Static, so every instance shares them; the constructor fills them through the lazy
            /// getters, and they act as the offsets into the shared map.
            /// </summary>
            private static long m_HeaderSize;
            private static long m_InfoSize;
            private const string m_MiroRenImageMemory = "Global\\MiroRen_Image_Memory";

            /// <summary>
            /// The offsets must be set before any read, because with zero offsets every block would
            /// be read from the start of the map.
            /// </summary>
            public CameraPreviewImage()
            {
                m_HeaderSize = GetHeaderSize();
                m_InfoSize = GetInfoSize();
            }

            /// <summary>
            /// Makes two separate map reads, first the info block and then the pixel block, so the
            /// error code and the image may come from different producer writes.
            /// </summary>
            public PreviewImage GetPreviewImage()
            {
                CameraInfo info = GetCameraInfoData(m_MiroRenImageMemory);
                byte[] data = GetPreviewImageData(m_MiroRenImageMemory, PreviewImage.Width, PreviewImage.Height, PreviewImage.Channels);
                BitmapSource image = BitmapSourceFromArray(data, PreviewImage.Width, PreviewImage.Height, PreviewImage.Channels);
                // The raw uint from shared memory is cast straight to the enum without checking
                // that the value is defined.
                CameraErrorCode errorCode = (CameraErrorCode)info.ErrorCode;

                PreviewImage previewImage = new PreviewImage()
                {
                    Source = image,
                    ErrorCode = errorCode
                };

                return previewImage;
            }

            /// <summary>
            /// Reads only the 20-byte info block, which is cheaper than GetPreviewImage when the
            /// caller needs the status and not the pixels.
            /// </summary>
            public CameraErrorCode GetErrorCode()
            {
                CameraInfo info = GetCameraInfoData(m_MiroRenImageMemory);

                return (CameraErrorCode)info.ErrorCode;
            }

            /// <summary>
            /// Opens the map for read only and copies a window of size bytes starting at offset
            /// into a new managed array; OpenExisting throws when no map with that name exists, and
            /// nothing here catches that.
            /// </summary>
            private byte[] GetMemoryData(string mapName, long offset, long size)
            {
                byte[] data = new byte[0];

                using (MemoryMappedFile mmap = MemoryMappedFile.OpenExisting(mapName, MemoryMappedFileRights.Read))
                {
                    using (MemoryMappedViewStream strm = mmap.CreateViewStream(offset, size, MemoryMappedFileAccess.Read))
                    {
                        using (BinaryReader reader = new BinaryReader(strm))
                        {
                            // The view stream was created with an explicit size, so reading its
                            // full length returns the requested window and no more.
                            data = reader.ReadBytes((int)reader.BaseStream.Length);
                        }
                    }
                }

                return data;
            }

            /// <summary>
            /// Maps the channel count to a WPF pixel format: 1 gives Gray8, 3 gives Bgr24 and 4
            /// gives Bgr32, and any other count leaves PixelFormats.Default.
            /// </summary>
            private BitmapSource BitmapSourceFromArray(byte[] data, int w, int h, int ch)
            {
                PixelFormat pf = PixelFormats.Default;

                if (ch == 1)
                {
                    pf = PixelFormats.Gray8;
                }
                if (ch == 3)
                {
                    pf = PixelFormats.Bgr24;
                }
                if (ch == 4)
                {
                    pf = PixelFormats.Bgr32;
                }

                // The bitmap is 96 DPI and has no palette, so it draws at its pixel size in
                // device-independent units.
                WriteableBitmap bs = new WriteableBitmap(w, h, 96, 96, pf, null);
                // The stride is ch times w, which assumes rows are tightly packed; for 3 channels
                // and 640 pixels that is 1920 bytes per row, and 480 rows need all 921600 bytes.
                bs.WritePixels(new Int32Rect(0, 0, w, h), data, ch * w, 0);


                return bs;
            }

            /// <summary>
            /// Reads the first m_HeaderSize bytes of the map, 40 bytes at offset 0, and marshals
            /// them into a BitmapInfoHeader.
            /// </summary>
            private BitmapInfoHeader GetBitmapInfoHeader(string mapName)
            {
                long size = m_HeaderSize;
                long offset = 0;

                byte[] data = GetMemoryData(mapName, offset, size);

                // The bytes are copied into unmanaged memory because PtrToStructure works from a
                // pointer; the finally block frees that memory even if marshalling throws.
                IntPtr ptr = Marshal.AllocHGlobal((int)size);
                try
                {
                    Marshal.Copy(data, 0, ptr, (int)size);

                    return (BitmapInfoHeader)Marshal.PtrToStructure(ptr, typeof(BitmapInfoHeader));
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }

            /// <summary>
            /// The pixel block starts right after the header and info blocks, so for these structs
            /// the offset is 40 + 20 = 60.
            /// </summary>
            private byte[] GetPreviewImageData(string mapName, int width, int height, int channels)
            {
                // Computed in int arithmetic before it is widened to long: 640 * 480 * 3 = 921600.
                long size = width * height * channels;
                long offset = m_HeaderSize + m_InfoSize;

                byte[] data = GetMemoryData(mapName, offset, size);

                return data;
            }

            /// <summary>
            /// Reads the info block at offset 40 with length 20 and marshals it the same way
            /// GetBitmapInfoHeader does.
            /// </summary>
            private CameraInfo GetCameraInfoData(string mapName)
            {
                long size = m_InfoSize;
                long offset = m_HeaderSize;
                byte[] data = GetMemoryData(mapName, offset, size);
                IntPtr ptr = Marshal.AllocHGlobal((int)size);
                try
                {
                    Marshal.Copy(data, 0, ptr, (int)size);

                    return (CameraInfo)Marshal.PtrToStructure(ptr, typeof(CameraInfo));
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }

            /// <summary>
            /// Computes the size only while the cached value is still zero, so the first
            /// construction fills it and later ones reuse it.
            /// </summary>
            private long GetHeaderSize()
            {
                if (m_HeaderSize == 0)
                {
                    m_HeaderSize = Marshal.SizeOf(typeof(BitmapInfoHeader));
                }

                return m_HeaderSize;
            }

            private long GetInfoSize()
            {
                if (m_InfoSize == 0)
                {
                    m_InfoSize = Marshal.SizeOf(typeof(CameraInfo));
                }

                return m_InfoSize;
            }

            #endregion
        }

        /// <summary>
        /// Base for head-position sources. Subclasses push float arrays through OnValueChanged, and
        /// listeners receive them only while the meter is running.
        /// </summary>
        public class NxTrackingHeadMeter
        {
            public delegate void NxTrackingHeadChangedDelegate(float[] values);
            public event NxTrackingHeadChangedDelegate ValueChanged;

            /// <summary>
            /// The gate for OnValueChanged; values that arrive while this is false are dropped and
            /// not queued.
            /// </summary>
            protected bool IsRunning = false;

            public virtual void Start()
            {
                IsRunning = true;
            }

            public virtual void Stop()
            {
                IsRunning = false;
            }

            /// <summary>
            /// Passes the same array instance to listeners, so any change a listener makes to it is
            /// visible to the caller.
            /// </summary>
            protected void OnValueChanged(float[] values)
            {
                if (ValueChanged != null && IsRunning)
                {
                    ValueChanged(values);
                }
            }

        }

        /// <summary>
        /// APIConnector fills this meter with head-position values through SetMeterValues, since
        /// the constructor registers it for the head-position meter type.
        /// </summary>
        public class NxTrackingHeadMeterCamera : NxTrackingHeadMeter, IWavesMeter
        {
            public double Resolution { get; set; }

            /// <summary>
            /// Registration happens in the constructor, so value pushes can begin as soon as the
            /// object exists, but they reach listeners only after Start.
            /// </summary>
            public NxTrackingHeadMeterCamera()
            {
                APIConnector.LoadControlMeterType(this, MaxxAudioPro.APIMeterValueType.Meter_NX_IconHeadPosition);
            }

            /// <summary>
            /// Negates elements 1 and 2 in place, so the caller's array is changed, and it must
            /// hold at least three elements or indexing throws; for example {0.1, 0.2, 0.3, 0.9}
            /// becomes {0.1, -0.2, -0.3, 0.9}.
            /// </summary>
            public void SetMeterValues(float[] values)
            {
                values[1] = values[1] * -1;
                values[2] = values[2] * -1;

                OnValueChanged(values);
            }
        }

        /// <summary>
        /// Polls the IMU for a head-tracking quaternion on a timer rather than waiting for values
        /// to be pushed in.
        /// </summary>
        public class NxTrackingHeadMeterIMU : NxTrackingHeadMeter
        {
            private DispatcherTimer m_NxTrackerHeadTimer = null;

            //test
            private float[] test_values = new float[] { -0.215491f, 0.063487218f, -0.209044707f, 0.951752841f };

            /// <summary>
            /// Only creates and configures the timer; polling begins when Start is called.
            /// </summary>
            public NxTrackingHeadMeterIMU()
            {
                StartNxTrackerHeadTimer();
            }

            /// <summary>
            /// Starts the timer before setting IsRunning, and Stop clears IsRunning before stopping
            /// it, so no tick delivers values while the meter counts as stopped.
            /// </summary>
            public override void Start()
            {
                this.m_NxTrackerHeadTimer.Start();
                IsRunning = true;
            }

            /// <summary>
            /// If the constructor failed to create the timer, the field is still null and this call
            /// throws.
            /// </summary>
            public override void Stop()
            {
                IsRunning = false;
                this.m_NxTrackerHeadTimer.Stop();
            }

            private void StartNxTrackerHeadTimer()
            {
                try
                {
                    m_NxTrackerHeadTimer = new DispatcherTimer(DispatcherPriority.Background);
                    m_NxTrackerHeadTimer.Tick += NxTrackerHeadTimer_Tick;
                    // A 30 ms interval at Background priority gives at most about 33 reads a
                    // second, and ticks run on the dispatcher thread only when it is otherwise
                    // idle.
                    m_NxTrackerHeadTimer.Interval = new TimeSpan(0, 0, 0, 0, 30);
                }
                catch (Exception ex)
                {
                    AppHelper.ErrorHandler(ex, true);
                }
            }

            private void StopNxTrackerHeadTimer()
            {
                try
                {
                    if (m_NxTrackerHeadTimer != null)
                    {
                        m_NxTrackerHeadTimer.Stop();
                    }
                }
                catch (Exception ex)
                {
                    AppHelper.ErrorHandler(ex, true);
                }
            }

            /// <summary>
            /// Runs on the dispatcher thread. A failed read stops polling for good and reports a
            /// generic error, while IsRunning stays true, so polling does not resume until Start is
            /// called again.
            /// </summary>
            private void NxTrackerHeadTimer_Tick(object sender, EventArgs e)
            {
                try
                {
                    var data = NxIMUDevice.GetHeadTrackingData();
                    // Reorders the quaternion into the order listeners expect, with X negated and
                    // Y and Z swapped: x, y, z, w of (0.2, 0.3, 0.4, 0.9) becomes {-0.2, 0.4, 0.3,
                    // 0.9}.
                    float[] values = new float[] { data.QuatX * (-1), data.QuatZ, data.QuatY, data.QuatW };
                    OnValueChanged(values);
                }
                catch (Exception)
                {
                    // The timer is stopped before reporting the error, so the failure is not
                    // raised again on every 30 ms tick.
                    this.StopNxTrackerHeadTimer();
                    AppHelper.ErrorHandler(new Exception("Error getting IMU head tracking data."), true);
                }
            }
        }

        /// <summary>
        /// Base for tracking-status sources. It passes itself and the new state to listeners only
        /// while running, and TrackingState holds the last state the camera subclass set.
        /// </summary>
        public class NxTrackingStatusMeter
        {
            public delegate void NxTrackingStatusChangedDelegate(NxTrackingStatusMeter sender, MaxxAudioPro.NxTrackingState state);
            public event NxTrackingStatusChangedDelegate ValueChanged;
            public MaxxAudioPro.NxTrackingState TrackingState;

            protected bool IsRunning = false;

            public virtual void Start()
            {
                IsRunning = true;
            }

            public virtual void Stop()
            {
                IsRunning = false;
            }

            protected void OnValueChanged(NxTrackingStatusMeter sender, MaxxAudioPro.NxTrackingState state)
            {
                if (ValueChanged != null && IsRunning)
                {
                    ValueChanged(sender, state);
                }
            }
        }

        /// <summary>
        /// Combines two inputs: the tracking-status meter values and the power control value. A
        /// status is forwarded only while power is on, and turning power off forces the NotRunning
        /// state.
        /// </summary>
        public class NxTrackingStatusCamera : NxTrackingStatusMeter, IWavesMeter
        {
            /// <summary>
            /// A minimal bool control that APIConnector drives; it raises ValueChanged only when
            /// the value actually flips.
            /// </summary>
            private class NXPowerStatus : IWavesControlBool
            {
                public double Resolution { get; set; }

                private bool m_Value;

                public event BoolValueChangedDelegate ValueChanged;

                public bool Value { 
                    get { return m_Value; }
                    set 
                    {
                        // Setting the same value again raises nothing, so the power-off handler
                        // runs once for each transition and not for each update.
                        if(value != m_Value)
                        {
                            m_Value = value;
                            if(ValueChanged != null)
                            {
                                ValueChanged(this, m_Value);
                            }
                        } 
                    }
                }
            }

            NXPowerStatus m_NXPowerStatus;

            public double Resolution { get; set; }

            /// <summary>
            /// The handler is attached before the power control is registered, so a value set
            /// during LoadControlValueType already reaches the handler.
            /// </summary>
            public NxTrackingStatusCamera()
            {
                m_NXPowerStatus = new NXPowerStatus();
                m_NXPowerStatus.ValueChanged += new BoolValueChangedDelegate(NXPowerStatus_ValueChanged);

                APIConnector.LoadControlMeterType(this, MaxxAudioPro.APIMeterValueType.Meter_NX_TrackingStatus);
                APIConnector.LoadControlValueType(m_NXPowerStatus, MaxxAudioPro.APIValueType.NXPower);
            }

            /// <summary>
            /// Only the off transition is handled here; when power comes back on, the state is
            /// refreshed by the next meter update and not by this handler.
            /// </summary>
            private void NXPowerStatus_ValueChanged(IWavesControlBool sender, bool value)
            {
                if(value == false)
                {
                    this.TrackingState = MaxxAudioPro.NxTrackingState.eNxHeadTrackerNotRunning;
                    OnValueChanged(this, TrackingState);
                }
            }

            /// <summary>
            /// Meter values are ignored while power is off, so a stale status from the meter cannot
            /// replace the forced NotRunning state; a null or empty array is also ignored.
            /// </summary>
            public void SetMeterValues(float[] values)
            {
                if(m_NXPowerStatus.Value == true) //camera power is on
                {
                    if(values != null && values.Length >= 1)
                    {
                        // The state arrives as a float and is truncated to int before the enum
                        // cast, so for example 2.0f becomes state 2.
                        int state = (int)values[0];
                        if (this.TrackingState != (MaxxAudioPro.NxTrackingState)state)
                        {
                            this.TrackingState = (MaxxAudioPro.NxTrackingState)state;
                            OnValueChanged(this, this.TrackingState);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Polls the IMU device colour state every 500 ms, maps it to a tracking state, and raises
        /// an event only when the mapped state differs from the last one.
        /// </summary>
        public class NxTrackingStatusIMU : NxTrackingStatusMeter
        {
            private DispatcherTimer m_NxTrackerStatusTimer = null;
            /// <summary>
            /// Starts as NotRunning, so the first poll that also reads NotRunning raises no event.
            /// </summary>
            private MaxxAudioPro.NxTrackingState m_NxTrackingMeterState = MaxxAudioPro.NxTrackingState.eNxHeadTrackerNotRunning;

            public NxTrackingStatusIMU()
            {
                StartNxTrackerStatusTimer();
            }

            public override void Start()
            {
                this.m_NxTrackerStatusTimer.Start();
                IsRunning = true;
            }

            public override void Stop()
            {
                IsRunning = false;
                this.m_NxTrackerStatusTimer.Stop();
            }

            private void StartNxTrackerStatusTimer()
            {
                try
                {
                    this.m_NxTrackerStatusTimer = new DispatcherTimer(DispatcherPriority.Background);
                    this.m_NxTrackerStatusTimer.Tick += NxTrackerStatusTimer_Tick;
                    // Polling at 500 ms means a state change can take up to half a second to be
                    // seen.
                    this.m_NxTrackerStatusTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                }
                catch (Exception ex)
                {
                    AppHelper.ErrorHandler(ex, true);
                }
            }

            /// <summary>
            /// Unlike the head tick, an exception here is reported but the timer keeps running, so
            /// polling is tried again on the next tick.
            /// </summary>
            private void NxTrackerStatusTimer_Tick(object sender, EventArgs e)
            {
                try
                {
                    var state = GetIMUState();

                    if (state != this.m_NxTrackingMeterState)
                    {
                        m_NxTrackingMeterState = state;
                        OnValueChanged(this, state);
                    }
                }
                catch (Exception ex)
                {
                    AppHelper.ErrorHandler(ex, true);
                }
            }

            //Old IMU state
            private MaxxAudioPro.NxTrackingState GetIMUState()
            {
                // Red and Grey both map to NotRunning, Green maps to Tracking and Yellow maps to
                // Searching; any other device state is logged and also returns NotRunning.
                MaxxAudioPro.NxTrackingState nxState = MaxxAudioPro.NxTrackingState.eNxHeadTrackerNotRunning;
                MaxxAudioPro.NxDeviceState imuState = NxIMUDevice.GetIMUDeviceState();

                switch (imuState)
                {
                    case MaxxAudioPro.NxDeviceState.eRed:
                        {
                            nxState = MaxxAudioPro.NxTrackingState.eNxHeadTrackerNotRunning;
                        }
                        break;
                    case MaxxAudioPro.NxDeviceState.eGreen:
                        {
                            nxState = MaxxAudioPro.NxTrackingState.eNxTracking;
                        }
                        break;
                    case MaxxAudioPro.NxDeviceState.eYellow:
                        {
                            nxState = MaxxAudioPro.NxTrackingState.eNxSearching;
                        }
                        break;
                    case MaxxAudioPro.NxDeviceState.eGrey:
                        {
                            nxState = MaxxAudioPro.NxTrackingState.eNxHeadTrackerNotRunning;
                        }
                        break;
                    default:
                        {
                            // This branch writes a log entry on every 500 ms tick for as long as
                            // the device keeps returning an unlisted state.
                            AppHelper.LogAppend(string.Format("{0} Could not get IMU state due to some error in connection, please restart EvsaNia service.", "MiroRen"));
                        }
                        break;
                }

                return nxState;
            }

        }

        /// <summary>
        /// Facade the UI works with. It picks the status meter that matches Type, keeps one head
        /// meter for its whole lifetime, and exposes State, Name and Status as properties, with
        /// change events.
        /// </summary>
        public class NxTracker
        {
            public delegate void TrackerStatusChangedDelegate(NxTracker tracker);
            public delegate void TrackerHeadChangedDelegate(float[] values);

            /// <summary>
            /// TrackerStatusChanged passes the tracker itself, so handlers read State, Name and
            /// Status after the update; TrackerHeadChanged passes on the head meter's array
            /// unchanged.
            /// </summary>
            public event TrackerStatusChangedDelegate TrackerStatusChanged;
            public event TrackerHeadChangedDelegate TrackerHeadChanged;

            /// <summary>
            /// Replaced on each StartNxTrackingMeter call when Type is camera or IMU; the old meter
            /// is stopped and unsubscribed first.
            /// </summary>
            private NxTrackingStatusMeter m_NxTrackingStatusMeter = null;
            private NxTrackingHeadMeter m_NxTrackingHeadMeter = null;
            private NxImuUpdate m_ImuUpdate = null;

            public TrackerType Type { get; protected set; }
            public string Name { get; protected set; }
            public string Status { get; protected set; }
            public MaxxAudioPro.NxTrackingState State { get; protected set; }

            /// <summary>
            /// Type still has its default TrackerNone here, so no status meter is built yet; only
            /// the head meter is created and started.
            /// </summary>
            public NxTracker()
            {
                StartNxTrackingMeter();
            }

            /// <summary>
            /// The type has to be set before StartNxTrackingMeter, which switches on Type to choose
            /// the status meter; device 0 is the only IMU device selected.
            /// </summary>
            public void SetTrackerType(TrackerType type)
            {
                Type = type;
                //try to set active IMU devie
                //For now we have only single Device 0
                if (type == TrackerType.TrackerIMU)
                {
                    NxIMUDevice.SetIMUDevice(0);
                }
                StartNxTrackingMeter();
                // Forces a status event with NotRunning even when State is already NotRunning, so
                // the UI refreshes its name and status text for the new type.
                SetTrackingState(MaxxAudioPro.NxTrackingState.eNxHeadTrackerNotRunning, true);
            }

            /// <summary>
            /// Runs only when the power control value reads true. The prompt appears only when
            /// ShouldShowUpdateMsg is true; if no prompt is needed, the firmware update starts
            /// straight away.
            /// </summary>
            public void ProcessIMUForUpdate()
            {
                if(m_ImuUpdate == null)
                {
                    m_ImuUpdate = new NxImuUpdate();
                }

                try
                {
                    if (APIConnector.ValueToBool(APIConnector.GetValue(MaxxAudioPro.APIValueType.NXPower)))
                    {
                        bool shouldProceed = true;

                        // Thanks to short-circuit evaluation, the dialog is shown only when an
                        // update message is due, and declining it is the only path that skips
                        // UpdateFirmware.
                        if(this.m_ImuUpdate.ShouldShowUpdateMsg() && !ImuUpdateMsg.ShowDialog(AppHelper.GetResource("IMU_UPDATE_Required"), ImuUpdateMsg.ImuUpdateDlgType.Update))
                        {
                            shouldProceed = false;
                        }

                        if(shouldProceed)
                        {
                            this.m_ImuUpdate.UpdateFirmware();
                        }
                    }
                }
                catch (Exception)
                {
                    // All failures, including dialog and firmware errors, are only logged, so the
                    // caller and the tracking state are not affected.
                    AppHelper.LogAppend(string.Format("{0} OTAU ProcessIMUForUpdate failed!", "MiroRen"));
                }
            }

            /// <summary>
            /// Camera and IMU both write the same value 1 to the sweet-spot setting; TrackerNone
            /// writes nothing.
            /// </summary>
            public void SweetSpot()
            {
                switch (Type)
                {
                    case TrackerType.TrackerCamera:
                        APIConnector.SetValue(MaxxAudioPro.APIValueType.NxSweetSpot, 1);
                        break;
                    case TrackerType.TrackerIMU:
                        APIConnector.SetValue(MaxxAudioPro.APIValueType.NxSweetSpot, 1);
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// The state is recorded first; an IMU tracker then runs the firmware update check each
            /// time it enters Tracking, which can show a dialog on each such entry.
            /// </summary>
            private void NxTrackingStateMeter_ValueChanged(NxTrackingStatusMeter sender, MaxxAudioPro.NxTrackingState state)
            {
                SetTrackingState(state);

                // Only the transition into Tracking triggers the check, since the IMU status meter
                // raises events only on changes.
                if (Type == TrackerType.TrackerIMU && state == MaxxAudioPro.NxTrackingState.eNxTracking)
                {
                    this.ProcessIMUForUpdate();
                }
            }

            private void NxTrackingHeadMeter_ValueChanged(float[] values)
            {
                if (TrackerHeadChanged != null)
                {
                    TrackerHeadChanged(values);
                }
            }

            /// <summary>
            /// Can be called more than once. It rebuilds the status meter for the current Type but
            /// creates the head meter only on the first call, and any failure goes to the app error
            /// handler.
            /// </summary>
            private void StartNxTrackingMeter()
            {
                try
                {
                    // The old meter is stopped and unsubscribed first, so it can no longer raise
                    // events into this tracker.
                    if (this.m_NxTrackingStatusMeter != null)
                    {
                        this.m_NxTrackingStatusMeter.Stop();
                        this.m_NxTrackingStatusMeter.ValueChanged -= this.NxTrackingStateMeter_ValueChanged;
                    }

                    // Only camera and IMU have a case, so for TrackerNone no new meter is created
                    // here.
                    switch (Type)
                    {
                        case TrackerType.TrackerCamera:
                            this.m_NxTrackingStatusMeter = new NxTrackingStatusCamera();
                            break;
                        case TrackerType.TrackerIMU:
                            this.m_NxTrackingStatusMeter = new NxTrackingStatusIMU();
                            break;
                    }

                    if (this.m_NxTrackingStatusMeter != null)
                    {
                        this.m_NxTrackingStatusMeter.ValueChanged += this.NxTrackingStateMeter_ValueChanged;
                        this.m_NxTrackingStatusMeter.Start();
                    }

                    // The head meter is always the camera kind and is kept when the type changes,
                    // so head values come through APIConnector whatever the tracker type.
                    if(this.m_NxTrackingHeadMeter == null)
                    {
                        this.m_NxTrackingHeadMeter = new NxTrackingHeadMeterCamera();
                        this.m_NxTrackingHeadMeter.ValueChanged += NxTrackingHeadMeter_ValueChanged;
                        this.m_NxTrackingHeadMeter.Start();
                    }
                }
                catch (Exception ex)
                {
                    AppHelper.ErrorHandler(ex, true);
                }
            }

            /// <summary>
            /// isNewType forces the event even when the state is unchanged. The localized name and
            /// status are chosen from Type and state.
            /// </summary>
            private void SetTrackingState(MaxxAudioPro.NxTrackingState state, bool isNewType = false)
            {
                // The comparison must happen before State is overwritten below, or every call
                // would compare the new state with itself.
                bool valueChanged = false;

                //check for changes (or if new type was selected, to force event if any)
                if (state != this.State || isNewType == true)
                {
                    valueChanged = true;
                }


                string status = "";

                // For TrackerNone neither case runs, so State, Name and Status keep their previous
                // values, yet the event can still fire; a state outside the three handled ones
                // updates State and Name with an empty Status.
                switch (Type)
                {
                    case TrackerType.TrackerCamera:
                        {
                            switch (state)
                            {
                                case MaxxAudioPro.NxTrackingState.eNxSearching:
                                    {
                                        status = AppHelper.GetResource("TrackerCamera_Searching");
                                    }
                                    break;
                                case MaxxAudioPro.NxTrackingState.eNxTracking:
                                    {
                                        status = AppHelper.GetResource("TrackerCamera_Tracking");
                                    }
                                    break;
                                case MaxxAudioPro.NxTrackingState.eNxHeadTrackerNotRunning:
                                    {
                                        status = AppHelper.GetResource("TrackerCamera_NoTracking");
                                    }
                                    break;
                            }

                            //update properties
                            State = state;
                            Name = AppHelper.GetResource("TrackerCamera_Title");
                            Status = status;

                        }
                        break;
                    case TrackerType.TrackerIMU:
                        {
                            switch (state)
                            {
                                case MaxxAudioPro.NxTrackingState.eNxSearching:
                                    {
                                        status = AppHelper.GetResource("TrackerIMU_Searching");
                                    }
                                    break;
                                case MaxxAudioPro.NxTrackingState.eNxTracking:
                                    {
                                        status = AppHelper.GetResource("TrackerIMU_Tracking");
                                    }
                                    break;
                                case MaxxAudioPro.NxTrackingState.eNxHeadTrackerNotRunning:
                                    {
                                        status = AppHelper.GetResource("TrackerIMU_NoTracking");
                                    }
                                    break;
                            }

                            //update properties
                            State = state;
                            Name = AppHelper.GetResource("TrackerIMU_Title");
                            Status = status;

                        }
                        break;

                }

                // The event fires after the properties are set, so handlers read the new State,
                // Name and Status.
                if (valueChanged && TrackerStatusChanged != null)
                {
                    TrackerStatusChanged(this);
                }
            }

        }

        /// <summary>
        /// TrackerNone is the default value (0), so a new NxTracker starts with no status meter
        /// until SetTrackerType is called.
        /// </summary>
        public enum TrackerType
        {
            TrackerNone,
            TrackerCamera,
            TrackerIMU
        }
    }

}
