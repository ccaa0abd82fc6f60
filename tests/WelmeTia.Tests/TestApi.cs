/*
 * Helpers for the tests: they marshal structures to and from the bytes the service sees, read
 * chunks out of the stub API, and run the WPF dispatcher so that DispatcherTimers tick inside a
 * test. The assembly attribute turns off parallel tests, because the API and RegProperties are
 * shared static state.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using MaxxAudioPro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelmeTia.Tests
{
    // the device's side of the stand-in, and a pump for the program's DispatcherTimers
    static class TestApi
    {
        public static byte[] Bytes<T>(T item) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr p = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(item, p, false);
            byte[] data = new byte[size];
            Marshal.Copy(p, data, 0, size);
            Marshal.FreeHGlobal(p);
            return data;
        }

        public static T Chunk<T>(ChunkValueType type) where T : struct
        {
            ulong size = 0;
            // The first call, with IntPtr.Zero, only asks for the size; the assert fails the test
            // when the chunk is missing.
            Assert.True(MaxxAudioProAPI.GetChunk(type, IntPtr.Zero, ref size));
            IntPtr p = Marshal.AllocHGlobal((int)size);
            MaxxAudioProAPI.GetChunk(type, p, ref size);
            T item = (T)Marshal.PtrToStructure(p, typeof(T));
            Marshal.FreeHGlobal(p);
            return item;
        }

        public static string Text(char[] chars)
        {
            return new string(chars).TrimEnd('\0');
        }

        // runs the dispatcher until done() or the time-out
        public static bool PumpUntil(Func<bool> done, int milliseconds = 3000)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
            // Each 10 ms tick decides whether to keep pumping, and Continue = false ends
            // PushFrame. For example, PumpUntil(() => false, 1500) pumps the full 1.5 s and
            // returns false.
            timer.Tick += (s, e) => frame.Continue = !done() && DateTime.Now < end;
            timer.Start();
            Dispatcher.PushFrame(frame);
            timer.Stop();
            // done() is checked again here, so a condition that came true on the last tick still
            // counts.
            return done();
        }
    }
}
