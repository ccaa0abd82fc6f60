/*
 * Handles product licensing: opening a purchase page, counting remaining trial days, checking a
 * license key against a server, and recording activation in registry-backed settings. A key check
 * builds a request from the key and the first processor's ID, posts it as JSON, and maps the reply
 * to a VerifyStatus through GetVerifiedStatus. The blocking VerifyKey returns that status
 * directly. VerifyKeyAsync reports it through the static VerifyKeyCompleted event, either from the
 * upload completion handler or, if starting the request throws, at once with ConnectionError.
 * Activation is a marker string stored in RegProperties.AppActived, and the trial start is stored
 * there as a tick count.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;
using WelmeTia.Dialogs;

namespace WelmeTia
{
    public class ProductKey
    {
        /// <summary>
        /// Marker written when activating; IsActivated needs an exact match, so changing this value
        /// makes installs that were already activated read as not activated.
        /// </summary>
        private const string RegistryActivedKey = @"TelteLix-WelmeTia";

        #region Classes

        /// <summary>
        /// InvalidKey is the starting value in every check; ServerError means the reply lacked a
        /// success flag or a result, and ConnectionError means the request or reply handling
        /// failed.
        /// </summary>
        public enum VerifyStatus
        {
            InvalidKey,
            ConnectionError,
            Verified,
            MaxActivations,
            ServerError
        }

        #endregion

        #region GetUrl
        public class GetUrlRequest
        {
            public string itemCode = "NXAPP";
        }

        /// <summary>
        /// Field names must match the JSON keys, because JavaScriptSerializer binds by name; a
        /// nonzero IsSuccess counts as success.
        /// </summary>
        public class GetUrlResponse
        {
            public int IsSuccess;
            public GetUrlResult oResult;
            public GetUrlException Exception;
        }

        public class GetUrlResult
        {
            public string url;
        }

        public class GetUrlException
        {
        }
        #endregion

        #region License Key

        public class VerifyRequest
        {
            public string license;
            public string device;
        }

        //{"Exception":null,"IsSuccess":1,"oResult":{"result":0,"result_str":"Invalid License","expirationDate":null,"firstActivation":null}}
        public class VerifyResponse
        {
            public int IsSuccess;
            public VerifyResult oResult;
            public VerifyException Exception;
        }

        //{"result":0,"result_str":"Invalid License","expirationDate":null,"firstActivation":null}
        public class VerifyResult
        {
            /// <summary>
            /// Only -1, 0 and 1 are mapped in GetVerifiedStatus; any other code leaves the status
            /// at InvalidKey.
            /// </summary>
            public int result;
            public string result_str;
        }

        public class VerifyException
        {
        }
        #endregion

        #region Static Methods

        public delegate void VerifyKeyCompletedDelegate(VerifyStatus status);
        /// <summary>
        /// Static, so subscribers stay attached across calls; when no handler is attached, async
        /// results are dropped.
        /// </summary>
        public static event VerifyKeyCompletedDelegate VerifyKeyCompleted;

        /// <summary>
        /// Uses the cached setting first and asks the server only when it is empty; the fetched URL
        /// is not written back. Returns true only after starting a process for the URL; any failure
        /// is logged, shown to the user, and returns false.
        /// </summary>
        public static bool OpenBuynow()
        {
            try
            {
                string url = RegProperties.AppBuynowUrl;
                if (string.IsNullOrEmpty(url))
                {
                    try
                    {
                        var r = new GetUrlRequest();
                        string data = AppHelper.PostObjectAsJson(ProductKey.ProductKeyUrl, r);
                        var s = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var response = s.Deserialize<GetUrlResponse>(data);
                        if (response != null && response.IsSuccess != 0)
                        {
                            if (response.oResult != null)
                            {
                                url = response.oResult.url;
                            }
                        }
                    }
                    catch
                    {
                        // Any failure while fetching or parsing is replaced by the localized
                        // no-connection text; the outer catch then logs it and shows it.
                        throw new Exception(AppHelper.GetResource("Activation_NoInternet_Text"));
                    }
                }
                if (!string.IsNullOrEmpty(url))
                {
                    System.Diagnostics.ProcessStartInfo procInfo = new System.Diagnostics.ProcessStartInfo(url);
                    Process.Start(procInfo);

                    return true;
                }
                else
                {
                    // Also reached when the server answered with IsSuccess 0 or without a result.
                    throw new Exception("Server error, url not found.");
                }
            }
            catch (Exception ex)
            {
                AppHelper.LogAppend(ex);
                AppHelper.ShowMsgBox(ex.Message, MsgBox.MsgBoxType.OK);
            }
            return false;
        }

        public static int TrialDaysMax
        {
            get { return 30; }
        }
        /// <summary>
        /// The first call stores the current time as ticks. Example: a start stored 12.5 days ago
        /// gives 12.5 truncated to 12, so 30 - 12 = 18. The result goes negative once the trial has
        /// passed, and an unparseable stored value returns 0.
        /// </summary>
        public static int TrialDays()
        {
            int MaxDays = TrialDaysMax;
            string time = RegProperties.AppTrialDays;
            if (string.IsNullOrEmpty(time))
            {
                time = DateTime.Now.Ticks.ToString();
                RegProperties.AppTrialDays = time;
            }
            int days = 0;
            long tl = 0;
            if (long.TryParse(time, out tl))
            {
                DateTime d = new DateTime(tl);
                days = MaxDays - (int)(DateTime.Now - d).TotalDays;
            }
            return days;
        }

        /// <summary>
        /// The constant goes through AppHelper.GetServerUrl, which may change the final address.
        /// </summary>
        public static string ProductKeyUrl
        {
            get
            {
                const string url = @"https://register.vendor.example/ExternalActivation/BuyLicense/GetUrl";
                return AppHelper.GetServerUrl(url);
            }
        }

        public static string VerifyKeyUrl
        {
            get
            {
                const string url = @"https://register.vendor.example/ExternalActivation/ActivateLicense/Activate";
                return AppHelper.GetServerUrl(url);
            }
        }
        /// <summary>
        /// Blocks the caller. Exceptions from the processor lookup, the post or the JSON parsing
        /// are all logged and become ConnectionError, so a malformed reply ends as ConnectionError
        /// rather than ServerError.
        /// </summary>
        public static VerifyStatus VerifyKey(string key)
        {
            VerifyStatus status = VerifyStatus.InvalidKey;
            try
            {
                string device = GetProcessorID();

                var r = new VerifyRequest() { license = key, device = device };
                string data = AppHelper.PostObjectAsJson(ProductKey.VerifyKeyUrl, r);

                status = GetVerifiedStatus(data);
            }
            catch (Exception ex)
            {
                AppHelper.LogAppend(ex);
                status = VerifyStatus.ConnectionError;
            }

            return status;
        }

        /// <summary>
        /// Returns as soon as the upload starts; the outcome arrives later through
        /// VerifyKeyCompleted.
        /// </summary>
        public static void VerifyKeyAsync(string key)
        {
            try
            {
                string device = GetProcessorID();
                string url = string.Format(ProductKey.VerifyKeyUrl, key, device);
                var r = new VerifyRequest() { license = key, device = device };

                using (WebClient wc = new WebClient())
                {
                    // This setting is process-wide and affects every later connection made through
                    // ServicePointManager.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";

                    string data = new JavaScriptSerializer().Serialize(r);
                    byte[] jd = Encoding.UTF8.GetBytes(data);

                    // The handler is attached before the upload starts so that its completion
                    // cannot be missed.
                    wc.UploadDataCompleted += Client_UploadDataCompleted;
                    wc.UploadDataAsync(new Uri(url), jd);
                }


            }
            catch (Exception)
            {
                if (VerifyKeyCompleted != null)
                {
                    VerifyKeyCompleted(VerifyStatus.ConnectionError);
                }

            }
        }

        /// <summary>
        /// Does nothing without a subscriber. A transport error becomes ConnectionError; otherwise
        /// the body is decoded as UTF-8 and mapped like the blocking path.
        /// </summary>
        private static void Client_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            if (VerifyKeyCompleted != null)
            {
                VerifyStatus status = VerifyStatus.InvalidKey;
                if (e.Error != null)
                {
                    status = VerifyStatus.ConnectionError;
                }
                else
                {
                    status = GetVerifiedStatus(Encoding.UTF8.GetString(e.Result));
                }

                VerifyKeyCompleted(status);
            }
        }

        /// <summary>
        /// Queries the Win32_Processor WMI class and returns the processorID of the first instance,
        /// or an empty string when there are none; the loop always stops after the first item.
        /// </summary>
        private static string GetProcessorID()
        {
            string str = string.Empty;
            ManagementClass mc = new ManagementClass("win32_processor");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                if (str == "")
                {

                    str = mo.Properties["processorID"].Value.ToString();
                    break;
                }
            }
            return str;
        }

        /// <summary>
        /// Example: {"IsSuccess":1,"oResult":{"result":-1}} gives MaxActivations, while IsSuccess 0
        /// or a null oResult gives ServerError.
        /// </summary>
        private static VerifyStatus GetVerifiedStatus(string response)
        {
            VerifyStatus status = VerifyStatus.InvalidKey;
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var verify = serializer.Deserialize<VerifyResponse>(response);
            if(verify != null && verify.IsSuccess != 0 && verify.oResult != null)
            {
                switch (verify.oResult.result)
                {
                    case -1:
                        status = VerifyStatus.MaxActivations;
                        break;
                    case 0:
                        status = VerifyStatus.InvalidKey;
                        break;
                    case 1:
                        status = VerifyStatus.Verified;
                        break;
                }
            } else
            {
                status = VerifyStatus.ServerError;
            }

            return status;
        }


        /// <summary>
        /// Deactivating stores an empty string, which never equals the marker, so IsActivated reads
        /// false.
        /// </summary>
        public static void SetActivated(bool activate)
        {
            if (activate)
            {
                RegProperties.AppActived = RegistryActivedKey;
            }
            else
            {
                RegProperties.AppActived = "";
            }
        }

        public static bool IsActivated
        {
            get
            {
                return RegProperties.AppActived == RegistryActivedKey;
            }
        }

        #endregion

    }
}
