/*
 * Wraps the API's value and chunk calls for IMU devices: listing devices, reading firmware
 * versions and update status, starting or cancelling a firmware update, and selecting, naming,
 * calibrating and identifying a device by index. Chunk reads copy native bytes into memory from
 * AllocHGlobal, convert them with PtrToStructure and free the buffer. If a getter fails, it
 * reports through AppHelper.ErrorHandler and returns a default-filled struct or an empty list.
 * Head-tracking data is read separately from a named shared-memory mapping. The nested structs
 * define the byte layouts these calls exchange.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using MaxxAudioPro;

namespace WelmeTia
{
    public class NxIMUDevice
    {
        public const int MAX_IMUDEVICE_NAME_LENGTH = 256;
        public const int MAX_IMUDEVICE_UUID_LENGTH = 256;

        /// <summary>
        /// One device record as laid out in the device-list chunk, with the name and UUID held in
        /// fixed 256-element char arrays.
        /// </summary>
        public struct IMUDevice
        {
            // name string 
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_IMUDEVICE_NAME_LENGTH)]
            public char[] BLEName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_IMUDEVICE_UUID_LENGTH)]
            public char[] UUID;
            public bool IsCurrentlyConnected;
        }

        /// <summary>
        /// Request record for the name, auto-calibration and identify chunks, which picks the
        /// device by Index and carries either a flag or a name.
        /// </summary>
        public struct IMUDeviceState
        {
            public uint Index;
            public bool State;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_IMUDEVICE_NAME_LENGTH)]
            public char[] BLEName;
        }

        public struct IMUFirmwareAppVersion
        {
            public Byte m_nAppMajorVersion;
            public Byte m_nAppMinorVersion;
        }

        public struct IMUFirmwareBootVersion
        {
            public Byte m_nBootMajorVersion;
            public Byte m_nBootMinorVersion;
        }

        // Special Class to Pass by reference to Unamanged Memory
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ImuUpdateFirmware
        {
            /// <summary>
            /// Both paths are held in fixed 260-character fields, so a longer path is truncated
            /// when marshaled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxSize.MAX_PATH)]
            public string strBootImagePath;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxSize.MAX_PATH)]
            public string strAppImagePath;
        }

        public struct HeadTrackingData
        {
            public float TimeStamp;

            public float QuatW;

            public float QuatX;

            public float QuatY;

            public float QuatZ;

            public float PosX;

            public float PosY;

            public float PosZ;

            public float Status;

            public float Yaw;

            public float Pitch;

            public float Roll;

            /// <summary>
            /// Twelve 4-byte floats give 48 bytes, and GetHeadTrackingData uses this value to size
            /// its shared-memory view.
            /// </summary>
            public uint GetSize()
            {
                return (uint)Marshal.SizeOf(this);
            }
        }

        public static class MaxSize
        {
            public const int MAX_PATH = 260;
        };

        /// <summary>
        /// Filled by GetImuUpdateStatus; ImuUpdateStatusTimer compares both fields to detect a
        /// change.
        /// </summary>
        public struct ImuUpdateStatus
        {

            public uint m_nState;
            public float m_fPercentCompleted;
            public ImuUpdateStatus(uint nState, float fPercentCompleted)
            {
                m_nState = nState;
                m_fPercentCompleted = fPercentCompleted;
            }
        };

        /// <summary>
        /// Reads the list in two calls. The first, with a null buffer, only asks for the byte
        /// count, and the second fills a buffer of that size. If the first call fails or reports
        /// zero bytes, an empty list is returned.
        /// </summary>
        public static List<IMUDevice> GetIMUDeviceList()
        {
            List<IMUDevice> deviceList = new List<IMUDevice>();
            try
            {
                // We need to Marshal this one          
                ChunkValueType chunkValueType = ChunkValueType.NxIMUDeviceList;
                IntPtr pChunk = IntPtr.Zero;
                ulong ulNumBytesFilled = 0;
                bool bOK = APIConnector.GetChunk(chunkValueType, pChunk, ref ulNumBytesFilled);
                // m_nCount,m_List
                int nNumBytes = (int)ulNumBytesFilled;
                if (bOK && (nNumBytes > 0))
                {
                    pChunk = Marshal.AllocHGlobal(nNumBytes);
                    if (APIConnector.GetChunk(chunkValueType, pChunk, ref ulNumBytesFilled))
                    {
                        // get our count
                        int nCountOfDevices = (int)Marshal.PtrToStructure(pChunk, typeof(int));
                        // The chunk begins with a 4-byte device count, followed by IMUDevice
                        // records placed back to back. Record 2, for example, starts at 4 + 2 ×
                        // record size.
                        int nOffsetFromStartOfStructure = 4;
                        int nDeviceStructSize = Marshal.SizeOf(new IMUDevice());
                        // get our list
                        for (int i = 0; i < nCountOfDevices; i++)
                        {
                            int offset = nOffsetFromStartOfStructure + (nDeviceStructSize * i);
                            IMUDevice device = (IMUDevice)Marshal.PtrToStructure(new IntPtr(pChunk.ToInt64() + offset), typeof(IMUDevice));
                            deviceList.Add(device);
                        }
                    }
                    Marshal.FreeHGlobal(pChunk);
                }
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
            return deviceList;
        }

        /// <summary>
        /// The size here is fixed, so a single call fills a buffer of the struct's size. If that
        /// call fails, both version bytes stay 0.
        /// </summary>
        public static IMUFirmwareAppVersion GetIMUFirmwareAppVersion()
        {
            IMUFirmwareAppVersion firmwareAppVersion = new IMUFirmwareAppVersion();
            try
            {
                // We need to Marshal this one          
                ChunkValueType chunkValueType = ChunkValueType.NxIMUFirmwareAppVersion;
                IntPtr pChunk = IntPtr.Zero;
                int nSize = Marshal.SizeOf(new IMUFirmwareAppVersion());
                ulong ulNumBytesFilled = (ulong)nSize;
                pChunk = Marshal.AllocHGlobal(nSize);
                if (APIConnector.GetChunk(chunkValueType, pChunk, ref ulNumBytesFilled))
                {
                    firmwareAppVersion = (IMUFirmwareAppVersion)Marshal.PtrToStructure(pChunk, typeof(IMUFirmwareAppVersion));
                }
                Marshal.FreeHGlobal(pChunk);
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
            return firmwareAppVersion;
        }

        /// <summary>
        /// Follows the same single-call read as the app version; if the call fails, the result is
        /// 0v0.
        /// </summary>
        public static IMUFirmwareBootVersion GetIMUFirmwareBootVersion()
        {
            IMUFirmwareBootVersion firmwareBootVersion = new IMUFirmwareBootVersion();
            try
            {
                // We need to Marshal this one          
                ChunkValueType chunkValueType = ChunkValueType.NxIMUFirmwareBootVersion;
                IntPtr pChunk = IntPtr.Zero;
                int nSize = Marshal.SizeOf(new IMUFirmwareBootVersion());
                ulong ulNumBytesFilled = (ulong)nSize;
                pChunk = Marshal.AllocHGlobal(nSize);
                if (APIConnector.GetChunk(chunkValueType, pChunk, ref ulNumBytesFilled))
                {
                    firmwareBootVersion = (IMUFirmwareBootVersion)Marshal.PtrToStructure(pChunk, typeof(IMUFirmwareBootVersion));
                }
                Marshal.FreeHGlobal(pChunk);
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
            return firmwareBootVersion;
        }


        /// <summary>
        /// Uses the same fixed-size read. If the call fails, the result is state 0 at 0 percent,
        /// which ImuUpdateStatusTimer handles like any other status.
        /// </summary>
        public static ImuUpdateStatus GetImuUpdateStatus()
        {
            ImuUpdateStatus imuUpdateStatus = new ImuUpdateStatus();            
            try
            {
                // We need to Marshal this one          
                ChunkValueType chunkValueType = ChunkValueType.NxIMUStatusUpdateFirmware;
                IntPtr pChunk = IntPtr.Zero;
                int nSize = Marshal.SizeOf(new ImuUpdateStatus());
                ulong ulNumBytesFilled = (ulong)nSize;
                pChunk = Marshal.AllocHGlobal(nSize);
                if (APIConnector.GetChunk(chunkValueType, pChunk, ref ulNumBytesFilled))
                {
                    imuUpdateStatus = (ImuUpdateStatus)Marshal.PtrToStructure(pChunk, typeof(ImuUpdateStatus));                    
                }
                Marshal.FreeHGlobal(pChunk);
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
            return imuUpdateStatus;
        }

        /// <summary>
        /// Returns SetChunk's result directly; progress is then polled through GetImuUpdateStatus.
        /// </summary>
        public static bool UpdateFirmware(string appFirmwareImgPath, string bootFirmwareImgPath)
        {

            ImuUpdateFirmware sendFirmwarePath = new ImuUpdateFirmware();
            sendFirmwarePath.strBootImagePath = bootFirmwareImgPath;
            sendFirmwarePath.strAppImagePath = appFirmwareImgPath;

            return APIConnector.SetChunk(ChunkValueType.NxImuUpdateFirmware, sendFirmwarePath);
        }

        public static bool CancelUpdateFirmware()
        {
            return APIConnector.SetValue(APIValueType.NxIMUCancelUpdateFirmware, 1.0);
        }

        public static int GetIMUDevice()
        {
            return (int)APIConnector.GetValue(APIValueType.NxIMUDevice);
        }

        public static bool SetIMUDevice(int index)
        {
            return APIConnector.SetValue(APIValueType.NxIMUDevice, index);
        }

        /// <summary>
        /// GetValue returns a double, which is truncated to int before the cast to NxDeviceState.
        /// </summary>
        public static NxDeviceState GetIMUDeviceState()
        {
            return (NxDeviceState)(int)APIConnector.GetValue(APIValueType.NxIMUDeviceState);
        }

        public static double GetIMUDeviceBatteryLevel()
        {
            return APIConnector.GetValue(APIValueType.NxIMUDeviceBatteryLevel);
        }

        /// <summary>
        /// The name is converted to a fixed 256-char array to fit the BLEName field, and State is
        /// left false.
        /// </summary>
        public static bool SetIMUDeviceName(int index, string name)
        {
            char[] nameArray = TextToChars(name, MAX_IMUDEVICE_NAME_LENGTH);
            IMUDeviceState imuDeviceState = new IMUDeviceState()
            {
                Index = (uint)index,
                BLEName = nameArray
            };
            return APIConnector.SetChunk(ChunkValueType.NxIMUDeviceName, imuDeviceState);
        }

        public static bool SetIMUDeviceAutoCalibration(int index)
        {
            IMUDeviceState imuDeviceState = new IMUDeviceState()
            {
                Index = (uint)index, 
                State = true
            };
            return APIConnector.SetChunk(ChunkValueType.NxIMUDeviceAutoCalibration, imuDeviceState);
        }

        public static bool SetIMUDeviceIdentify(int index)
        {
            IMUDeviceState imuDeviceState = new IMUDeviceState()
            {
                Index = (uint)index
                , State = true
            };
            return APIConnector.SetChunk(ChunkValueType.NxIMUDeviceIdentify, imuDeviceState);
        }

        public static HeadTrackingData GetHeadTrackingData()
        {

            // The Global prefix opens the mapping in the global kernel namespace rather than the
            // session one.
            string smName = "Global\\NxAPOSharedMemoryName";
            HeadTrackingData headTrackingData = new HeadTrackingData();
            // There is no catch here, so if the mapping cannot be opened for reading, the
            // exception reaches the caller.
            var memoryMappedFile = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(smName, System.IO.MemoryMappedFiles.MemoryMappedFileRights.Read);
            long structSize = headTrackingData.GetSize();
            using (memoryMappedFile)
            using (var view = memoryMappedFile.CreateViewStream(0, structSize, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read))
            using (var reader = new System.IO.BinaryReader(view))
            {
                // The view stream can be longer than requested, so only the first structSize bytes
                // are copied into the struct.
                var content = reader.ReadBytes((int)reader.BaseStream.Length);
                int size = (int)structSize;
                IntPtr ptrToStruct = Marshal.AllocHGlobal(size);
                Marshal.Copy(content, 0, ptrToStruct, size);
                headTrackingData = (HeadTrackingData) Marshal.PtrToStructure(ptrToStruct, typeof(HeadTrackingData));
                Marshal.FreeHGlobal(ptrToStruct);
            }

            return headTrackingData;
        }

        /// <summary>
        /// Encodes the text with the system ANSI code page, then decodes it as ASCII, so any byte
        /// above 127 becomes '?'. The result is truncated or zero-padded to length; for example,
        /// "Left" with length 256 gives four letters followed by 252 zero chars.
        /// </summary>
        private static char[] TextToChars(string text, int length)
        {
            char[] chars = new char[length];
            var strBytes = System.Text.Encoding.Default.GetBytes(text);
            var actual = System.Text.Encoding.ASCII.GetChars(strBytes);
            int numChars = actual.Length;
            if (chars.Length < numChars)
            {
                numChars = chars.Length;
            }
            Array.Copy(actual, chars, numChars);
            return chars;
        }



    }
}   
