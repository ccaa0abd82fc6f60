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
            char[] bleName = new char[NxIMUDevice.MAX_IMUDEVICE_NAME_LENGTH];
            name.CopyTo(0, bleName, 0, name.Length);
            return new NxIMUDevice.IMUDevice { BLEName = bleName, UUID = new char[NxIMUDevice.MAX_IMUDEVICE_UUID_LENGTH] };
        }

        [Fact]
        public void DeviceListComesFromTheServiceAndARenameGoesBack()
        {
            byte[] list = BitConverter.GetBytes(2).Concat(TestApi.Bytes(Device("Nx Left"))).Concat(TestApi.Bytes(Device("Nx Right"))).ToArray();
            MaxxAudioProAPI.SetChunk(ChunkValueType.NxIMUDeviceList, list);

            Assert.Equal(new[] { "Nx Left", "Nx Right" }, NxIMUDevice.GetIMUDeviceList().Select(d => TestApi.Text(d.BLEName)));

            Assert.True(NxIMUDevice.SetIMUDeviceName(1, "Desk"));
            NxIMUDevice.IMUDeviceState name = TestApi.Chunk<NxIMUDevice.IMUDeviceState>(ChunkValueType.NxIMUDeviceName);
            Assert.Equal(1u, name.Index);
            Assert.Equal("Desk", TestApi.Text(name.BLEName));
        }
    }
}
