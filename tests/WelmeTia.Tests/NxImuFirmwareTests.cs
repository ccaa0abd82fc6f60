/*
 * Tests the IMU firmware update rules: the versions in the firmware files shipped beside the
 * program, when NxIMUFirmwareReader asks for an update, and how ImuUpdateStatusTimer reports the
 * device's status. The reader's version fields are set through reflection, so renaming those
 * fields breaks the test at run time, not at compile time. The status test feeds the timer by
 * writing status chunks into the stub API and pumping the dispatcher with TestApi.PumpUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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

        /// <summary>
        /// The read is asserted before returning, so a failed read fails the test here instead of
        /// passing 0.0 on.
        /// </summary>
        static uint[] VersionBesideProgram(string fileName)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            uint major = 0, minor = 0;
            Assert.True(NxIMUFirmwareReader.GetVersionFromFile(path, ref major, ref minor));
            return new[] { major, minor };
        }

        static void SetField(NxIMUFirmwareReader reader, string name, uint value)
        {
            // GetField returns null when no private instance field has that name, and the SetValue
            // call then throws NullReferenceException.
            typeof(NxIMUFirmwareReader).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(reader, value);
        }

        // the reader's constructor finds the program's folder through a Windows file: URI that Mono
        // can't parse, so the shipped files' versions are read with GetVersionFromFile and put into its fields
        [Fact]
        public void ShippedFirmwareFilesDecideWhetherTheDeviceIsUpdated()
        {
            uint[] app = VersionBesideProgram("Imu_App_Firmware");
            uint[] boot = VersionBesideProgram("Imu_Boot_Firmware");
            Assert.Equal(new uint[] { 1, 2 }, app);
            Assert.Equal(new uint[] { 1, 1 }, boot);

            NxIMUFirmwareReader reader = new NxIMUFirmwareReader();
            SetField(reader, "m_appMajorVersion", app[0]);
            SetField(reader, "m_appMinorVersion", app[1]);
            SetField(reader, "m_bootMajorVersion", boot[0]);
            SetField(reader, "m_bootMinorVersion", boot[1]);

            // With app 1.2 shipped, an update is expected for 1.1 but not for the same 1.2, a
            // newer 2.0 or 0.0.
            Assert.True(reader.ShouldUpdateApplication(1, 1));
            Assert.False(reader.ShouldUpdateApplication(1, 2));
            Assert.False(reader.ShouldUpdateApplication(2, 0));
            Assert.False(reader.ShouldUpdateApplication(0, 0));
            // With boot loader 1.1 shipped, 1.0 expects an update and 1.1 does not.
            Assert.True(reader.ShouldUpdateBootLoader(1, 0));
            Assert.False(reader.ShouldUpdateBootLoader(1, 1));

            uint major = 0, minor = 0;
            // A path named by a fresh GUID points to no file, so the read must report false.
            Assert.False(NxIMUFirmwareReader.GetVersionFromFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), ref major, ref minor));
        }

        static void DeviceReports(uint state, float percent)
        {
            // The report is a marshalled ImuUpdateStatus of state and percent, stored in the
            // status chunk that the timer reads.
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
            // This pumps for the full 1.5 s. The change in percent alone must produce a report,
            // and exactly 10 and 20 are expected, so an unchanged status isn't reported again in
            // state 18.
            TestApi.PumpUntil(() => false, 1500);
            Assert.Equal(new[] { 10f, 20f }, reports.Select(r => r.m_fPercentCompleted));

            // State 17 at the same 20 percent is a change. Waiting for two reports after it means
            // state 17 is reported again even while unchanged.
            DeviceReports(17, 20);
            Assert.True(TestApi.PumpUntil(() => reports.Count == 4));
            timer.Stop();
            // Every report after the first two is expected to carry state 17.
            Assert.All(reports.Skip(2), r => Assert.Equal(17u, r.m_nState));
        }
    }
}
