using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MaxxAudioPro;
using Xunit;

namespace WelmeTia.Tests
{
    // the firmware update's rules: the firmware files' versions and the update status polling
    public class NxImuFirmwareTests
    {
        public NxImuFirmwareTests()
        {
            MaxxAudioProAPI.Reset();
        }

        // the reader's constructor finds the program's folder through a Windows file: URI that Mono
        // can't parse, so the files' versions are read here through GetVersionFromFile itself
        [Fact]
        public void VersionIsReadFromBytes16And17OfAFirmwareFile()
        {
            string path = Path.GetTempFileName();
            byte[] data = new byte[20];
            data[16] = 5;
            data[17] = 2;
            File.WriteAllBytes(path, data);
            uint major = 0, minor = 0;

            Assert.True(NxIMUFirmwareReader.GetVersionFromFile(path, ref major, ref minor));
            Assert.Equal(new uint[] { 2, 5 }, new[] { major, minor });

            File.Delete(path);
            Assert.False(NxIMUFirmwareReader.GetVersionFromFile(path, ref major, ref minor));
        }

        static void DeviceReports(uint state, float percent)
        {
            MaxxAudioProAPI.SetChunk(ChunkValueType.NxIMUStatusUpdateFirmware, TestApi.Bytes(new NxIMUDevice.ImuUpdateStatus(state, percent)));
        }

        [Fact]
        public void StatusTimerReportsEachChangeOnceAndState17Always()
        {
            List<NxIMUDevice.ImuUpdateStatus> reports = new List<NxIMUDevice.ImuUpdateStatus>();
            ImuUpdateStatusTimer timer = new ImuUpdateStatusTimer();
            timer.ImuUpdateStatusChanged += (sender, status) => reports.Add(status);
            timer.Start();

            DeviceReports(18, 10);
            Assert.True(TestApi.PumpUntil(() => reports.Count == 1));
            DeviceReports(18, 20);
            TestApi.PumpUntil(() => false, 1500);
            Assert.Equal(new[] { 10f, 20f }, reports.Select(r => r.m_fPercentCompleted));

            DeviceReports(17, 20);
            Assert.True(TestApi.PumpUntil(() => reports.Count == 4));
            timer.Stop();
            Assert.All(reports.Skip(2), r => Assert.Equal(17u, r.m_nState));
        }
    }
}
