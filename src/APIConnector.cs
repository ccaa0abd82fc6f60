/*
 * Wraps MaxxAudioProAPI for the program: values pass through as doubles, chunks as raw bytes, and
 * the Load methods tie one UI control or meter to one API value. A binding first copies the
 * current value into the control. After that, the control's own changes go back through SetValue,
 * and the API's ValueChanged events for that type only are copied into the control. Booleans
 * travel as 1 and 0. Meters are polled every 30 ms on a DispatcherTimer, whose ticks come only
 * while the calling thread's dispatcher runs.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using MaxxAudioPro;

namespace WelmeTia
{
    // the program's connector to the audio service's API
    public static class APIConnector
    {
        public static double GetValue(APIValueType type)
        {
            return MaxxAudioProAPI.GetValue(type);
        }

        public static bool SetValue(APIValueType type, double value)
        {
            return MaxxAudioProAPI.SetValue(type, value);
        }

        /// <summary>
        /// Any nonzero value, a negative one included, counts as true; both 0.0 and -0.0 give
        /// false.
        /// </summary>
        public static bool ValueToBool(double value)
        {
            return value != 0;
        }

        public static bool GetChunk(ChunkValueType type, IntPtr chunk, ref ulong size)
        {
            return MaxxAudioProAPI.GetChunk(type, chunk, ref size);
        }

        public static bool SetChunk<T>(ChunkValueType type, T chunk) where T : struct
        {
            // Marshal.SizeOf gives the size of the unmanaged layout, which is what the API
            // receives, not the managed size.
            int size = Marshal.SizeOf(typeof(T));
            IntPtr pChunk = Marshal.AllocHGlobal(size);
            try
            {
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure to free.
                Marshal.StructureToPtr(chunk, pChunk, false);
                byte[] data = new byte[size];
                Marshal.Copy(pChunk, data, 0, size);
                return MaxxAudioProAPI.SetChunk(type, data);
            }
            finally
            {
                // This runs even when marshalling or SetChunk throws, so the unmanaged block is
                // freed on every path.
                Marshal.FreeHGlobal(pChunk);
            }
        }

        // the control takes the value now and each later change of it; its own changes are written back
        public static void LoadControlValueType(IWavesControlInt control, APIValueType type)
        {
            // The cast truncates toward zero, so a service value of 2.7 shows as 2.
            control.Value = (int)GetValue(type);
            control.ValueChanged += (sender, value) => SetValue(type, value);
            MaxxAudioProAPI.ValueChanged += (changedType, value) =>
            {
                // The API event carries changes of every type, so each binding keeps only its own.
                if (changedType == type)
                {
                    control.Value = (int)value;
                }
            };
        }

        public static void LoadControlValueType(IWavesControlBool control, APIValueType type)
        {
            control.Value = ValueToBool(GetValue(type));
            control.ValueChanged += (sender, value) => SetValue(type, value ? 1 : 0);
            MaxxAudioProAPI.ValueChanged += (changedType, value) =>
            {
                if (changedType == type)
                {
                    control.Value = ValueToBool(value);
                }
            };
        }

        // the meter is handed the current reading on each tick
        public static void LoadControlMeterType(IWavesMeter meter, APIMeterValueType type)
        {
            DispatcherTimer timer = new DispatcherTimer();
            // 30 ms gives about 33 readings a second.
            timer.Interval = new TimeSpan(0, 0, 0, 0, 30);
            timer.Tick += (sender, e) =>
            {
                try
                {
                    float[] values = MaxxAudioProAPI.GetMeter(type);
                    // A null reading leaves the meter showing its last values.
                    if (values != null)
                    {
                        meter.SetMeterValues(values);
                    }
                }
                catch (Exception ex)
                {
                    // Catching here stops the exception from leaving the Tick handler, and the
                    // timer goes on ticking.
                    AppHelper.ErrorHandler(ex, true);
                }
            };
            timer.Start();
        }
    }
}
