/*
 * Tests NxIMUDevice against the stub API. Each test plays the service's side by writing raw chunks
 * and values, then calls NxIMUDevice and decodes what it stored. Each test starts from a cleared
 * API, because the API's state is static and the tests would otherwise see each other's chunks.
 * Structures are turned into bytes and back with TestApi's marshalling helpers, so the layouts
 * checked are the unmanaged ones.
 */
using System;
using System.Linq;
using MaxxAudioPro;
using Xunit;

namespace WelmeTia.Tests
{
    public class NxIMUDeviceTests
    {
        public NxIMUDeviceTests()
        {
            MaxxAudioProAPI.Reset();
        }

        static NxIMUDevice.IMUDevice Device(string name)
        {
            // Both char arrays are built at NxIMUDevice's maximum lengths, and a longer name makes
            // CopyTo throw. The unused tail of the name stays '\0', which TestApi.Text strips
            // before comparing.
            char[] bleName = new char[NxIMUDevice.MAX_IMUDEVICE_NAME_LENGTH];
            name.CopyTo(0, bleName, 0, name.Length);
            return new NxIMUDevice.IMUDevice { BLEName = bleName, UUID = new char[NxIMUDevice.MAX_IMUDEVICE_UUID_LENGTH] };
        }

        [Fact]
        public void DeviceListComesFromTheServiceAndARenameGoesBack()
        {
            // The list chunk is a 4-byte int count followed by the devices' bytes back to back: 2,
            // then "Nx Left", then "Nx Right".
            byte[] list = BitConverter.GetBytes(2).Concat(TestApi.Bytes(Device("Nx Left"))).Concat(TestApi.Bytes(Device("Nx Right"))).ToArray();
            MaxxAudioProAPI.SetChunk(ChunkValueType.NxIMUDeviceList, list);

            Assert.Equal(new[] { "Nx Left", "Nx Right" }, NxIMUDevice.GetIMUDeviceList().Select(d => TestApi.Text(d.BLEName)));

            // The rename is checked by decoding the NxIMUDeviceName chunk it writes as an
            // IMUDeviceState, which must hold index 1 and the name "Desk".
            Assert.True(NxIMUDevice.SetIMUDeviceName(1, "Desk"));
            NxIMUDevice.IMUDeviceState name = TestApi.Chunk<NxIMUDevice.IMUDeviceState>(ChunkValueType.NxIMUDeviceName);
            Assert.Equal(1u, name.Index);
            Assert.Equal("Desk", TestApi.Text(name.BLEName));
        }

        [Fact]
        public void FirmwareVersionsBatteryAndActiveDeviceComeFromTheService()
        {
            // Each version is given as two raw bytes, major then minor, so the app version is 3.7
            // and the boot version is 1.2.
            MaxxAudioProAPI.SetChunk(ChunkValueType.NxIMUFirmwareAppVersion, new byte[] { 3, 7 });
            MaxxAudioProAPI.SetChunk(ChunkValueType.NxIMUFirmwareBootVersion, new byte[] { 1, 2 });
            MaxxAudioProAPI.SetValue(APIValueType.NxIMUDeviceBatteryLevel, 80);
            MaxxAudioProAPI.SetValue(APIValueType.NxIMUDevice, 1);

            NxIMUDevice.IMUFirmwareAppVersion app = NxIMUDevice.GetIMUFirmwareAppVersion();
            NxIMUDevice.IMUFirmwareBootVersion boot = NxIMUDevice.GetIMUFirmwareBootVersion();

            // The four version fields are cast to int so that one sequence compare checks all of
            // them.
            Assert.Equal(new[] { 3, 7, 1, 2 }, new[] { app.m_nAppMajorVersion, app.m_nAppMinorVersion, boot.m_nBootMajorVersion, boot.m_nBootMinorVersion }.Select(b => (int)b));
            Assert.Equal(80, NxIMUDevice.GetIMUDeviceBatteryLevel());
            Assert.Equal(1, NxIMUDevice.GetIMUDevice());
        }

        [Fact]
        public void IdentifyAndCalibrationLandForTheIndex()
        {
            // No chunk is prepared beforehand. Each setter is expected to write an IMUDeviceState
            // holding its index with State true.
            Assert.True(NxIMUDevice.SetIMUDeviceIdentify(2));
            Assert.True(NxIMUDevice.SetIMUDeviceAutoCalibration(3));

            NxIMUDevice.IMUDeviceState identify = TestApi.Chunk<NxIMUDevice.IMUDeviceState>(ChunkValueType.NxIMUDeviceIdentify);
            NxIMUDevice.IMUDeviceState calibration = TestApi.Chunk<NxIMUDevice.IMUDeviceState>(ChunkValueType.NxIMUDeviceAutoCalibration);
            Assert.Equal(2u, identify.Index);
            Assert.True(identify.State);
            Assert.Equal(3u, calibration.Index);
            Assert.True(calibration.State);
        }
    }
}
