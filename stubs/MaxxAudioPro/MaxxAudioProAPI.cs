// Stand-in for the MaxxAudioPro API of the audio service and its Nx head-tracking
// devices (tracking camera, Bluetooth IMU), which can't be had here. It keeps what is
// set on it and answers that: values, chunks and meter readings. No device is behind it;
// SetMeter plays the device's side.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MaxxAudioPro
{
    public enum APIValueType
    {
        NXPower,
        NxDisableState,
        NxJackSenseState,
        NxSweetSpot,
        NxIMUDevice,
        NxIMUDeviceState,
        NxIMUDeviceBatteryLevel,
        NxIMUCancelUpdateFirmware
    }

    public enum ChunkValueType
    {
        NxIMUDeviceList,
        NxIMUDeviceName,
        NxIMUDeviceIdentify,
        NxIMUDeviceAutoCalibration,
        NxIMUFirmwareAppVersion,
        NxIMUFirmwareBootVersion,
        NxImuUpdateFirmware,
        NxIMUStatusUpdateFirmware
    }

    public enum APIMeterValueType
    {
        Meter_NX_TrackingStatus,
        Meter_NX_IconHeadPosition
    }

    public enum NxTrackingState
    {
        eNxHeadTrackerNotRunning,
        eNxSearching,
        eNxTracking
    }

    public enum NxDeviceState
    {
        eGrey,
        eRed,
        eYellow,
        eGreen
    }

    public enum ImuUpdateState
    {
        eNxUnknown,
        eNxUpdateSucceeded,
        eNxUpdateFailed,
        eNxUpdateStopped,
        eNxRecoverySucceeded,
        eNxRecoveryFailed,
        eNxResetDevice
    }

    public delegate void ValueChangedDelegate(APIValueType type, double value);

    public static class MaxxAudioProAPI
    {
        private static readonly Dictionary<APIValueType, double> m_Values = new Dictionary<APIValueType, double>();
        private static readonly Dictionary<ChunkValueType, byte[]> m_Chunks = new Dictionary<ChunkValueType, byte[]>();
        private static readonly Dictionary<APIMeterValueType, float[]> m_Meters = new Dictionary<APIMeterValueType, float[]>();

        // raised when a value is set to something other than it was
        public static event ValueChangedDelegate ValueChanged;

        public static double GetValue(APIValueType type)
        {
            double value;
            m_Values.TryGetValue(type, out value);
            return value;
        }

        public static bool SetValue(APIValueType type, double value)
        {
            if (GetValue(type) != value)
            {
                m_Values[type] = value;
                if (ValueChanged != null)
                {
                    ValueChanged(type, value);
                }
            }
            return true;
        }

        public static bool SetChunk(ChunkValueType type, byte[] data)
        {
            m_Chunks[type] = (byte[])data.Clone();
            return true;
        }

        // with IntPtr.Zero answers the size of the chunk, else copies at most size bytes into buffer
        public static bool GetChunk(ChunkValueType type, IntPtr buffer, ref ulong size)
        {
            byte[] data;
            if (!m_Chunks.TryGetValue(type, out data))
            {
                return false;
            }
            if (buffer != IntPtr.Zero)
            {
                Marshal.Copy(data, 0, buffer, (int)Math.Min(size, (ulong)data.Length));
            }
            size = (ulong)data.Length;
            return true;
        }

        public static float[] GetMeter(APIMeterValueType type)
        {
            float[] values;
            return m_Meters.TryGetValue(type, out values) ? (float[])values.Clone() : null;
        }

        public static void SetMeter(APIMeterValueType type, float[] values)
        {
            m_Meters[type] = (float[])values.Clone();
        }

        public static void Reset()
        {
            m_Values.Clear();
            m_Chunks.Clear();
            m_Meters.Clear();
        }
    }
}
