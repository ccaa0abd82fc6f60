/*
 * Reads the version bytes from the app and boot firmware image files in the running assembly's
 * directory, and decides whether a device needs updating. The constructor locates both files and
 * stores their paths and versions, and it marks the reader initialized if either file was read.
 * ShouldUpdateApplication and ShouldUpdateBootLoader compare a device's reported version against
 * those stored values. The path getters supply the image files for the update.
 */
using System;
using System.IO;

namespace WelmeTia
{
    public class NxIMUFirmwareReader
    {
        private uint m_appMajorVersion = 0;
        private uint m_appMinorVersion = 0;
        private uint m_bootMajorVersion = 0;
        private uint m_bootMinorVersion = 0;
        private bool m_bInitialized = false;

        /// <summary>
        /// Byte positions of the version within the first 20 bytes of an image.
        /// </summary>
        private const int MINOR_VERSION_OFFSET = 16;
        private const int MAJOR_VERSION_OFFSET = 17;
        private const int BUFF_SIZE_TO_READ_VERSION = 20;
        private const string APP_FIRMWARE_FILE_NAME = "Imu_App_Firmware";
        private const string BOOT_FIRMWARE_FILE_NAME = "Imu_Boot_Firmware";

        public static bool GetVersionFromFile(string firmwarePath, ref uint majorVersion, ref uint minorVersion)
        {
            bool bRetCode = false;
            try
            {
                using (FileStream fileStream = new FileStream(firmwarePath, FileMode.Open, FileAccess.Read))                
                {
                    byte[] bytes = new byte[BUFF_SIZE_TO_READ_VERSION]; 
                    // Any non-empty read counts as success. A file shorter than 18 bytes leaves
                    // the version positions at the buffer's zero fill, which gives 0v0.
                    if (fileStream.Read(bytes, 0, BUFF_SIZE_TO_READ_VERSION) > 0)
                    { // Minor version is at 16 and major version is at 17                            
                        minorVersion = bytes[MINOR_VERSION_OFFSET];
                        majorVersion = bytes[MAJOR_VERSION_OFFSET];
                        bRetCode = true;
                    }
                }
            }
            catch (Exception exc)
            {
                // A missing or unreadable file is only logged, and the ref values keep what they
                // held, which is 0 for fields never set.
                AppHelper.LogAppend(exc);
            }
            return bRetCode;
        }

        string m_appPath = "";
        string m_bootPath = "";
        public NxIMUFirmwareReader()
        {
            try
            {
                // CodeBase is a file URI, so the directory part is passed through Uri to get a
                // local path.
                string actualPath = new Uri(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase)).LocalPath;
                // Application
                m_appPath = actualPath + "\\" + APP_FIRMWARE_FILE_NAME;
                bool bRetAppVer = GetVersionFromFile(m_appPath, ref m_appMajorVersion, ref m_appMinorVersion);
                AppHelper.LogAppend(string.Format("{0} OTAU Firmware file App Version = {1}v{2} ",
                    "MiroRen", m_appMajorVersion, m_appMinorVersion));
                // Boot
                m_bootPath = actualPath + "\\" + BOOT_FIRMWARE_FILE_NAME;
                bool bRetVerBoot = GetVersionFromFile(m_bootPath, ref m_bootMajorVersion, ref m_bootMinorVersion);
                AppHelper.LogAppend(string.Format("{0} OTAU Firmware file Boot Version = {1}v{2} ",
                "MiroRen", m_bootMajorVersion, m_bootMinorVersion));

                // One readable file is enough. The unread file's version stays 0v0, so its Should
                // method then returns false for any device version.
                if (bRetAppVer || bRetVerBoot)
                {
                    m_bInitialized = true;
                }
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        public bool IsInitialized()
        {
            return m_bInitialized;
        }

        public bool ShouldUpdateBootLoader(uint majorVersion, uint minorVersion)
        {
            bool bRetCode = false;
            // A device version of 0v0 never triggers an update; otherwise the major version
            // decides first. For example, a 2v5 file against a 2v3 device gives true, but against
            // a 3v0 device gives false.
            if (majorVersion > 0 || minorVersion > 0)
            {
                if (m_bootMajorVersion > majorVersion)
                {
                    bRetCode = true;
                }
                else if (m_bootMajorVersion == majorVersion && m_bootMinorVersion > minorVersion)
                {
                    bRetCode = true;
                }
            }
            return bRetCode;
        }

        public bool ShouldUpdateApplication(uint majorVersion, uint minorVersion)
        {
            bool bRetCode = false;
            // Applies the same rule as the boot loader check, using the app file's version.
            if (majorVersion > 0 || minorVersion > 0)
            {
                if (m_appMajorVersion > majorVersion)
                {
                    bRetCode = true;
                }
                else if (m_appMajorVersion == majorVersion && m_appMinorVersion > minorVersion)
                {
                    bRetCode = true;
                }
            }
            return bRetCode;
        }

        public string GetAppFirmwarePath()
        {
            return m_appPath;
        }

        public string GetBootFirmwarePath()
        {
            return m_bootPath;
        }

        /// <summary>
        /// Formats as major, "v", minor, for example 2v5.
        /// </summary>
        public string GetAppFirmwareVersion()
        {
            return "" + m_appMajorVersion + "v" + m_appMinorVersion;
        }

        public string GetBootFirmwareVersion()
        {
            return "" + m_bootMajorVersion + "v" + m_bootMinorVersion;
        }
    }
}
