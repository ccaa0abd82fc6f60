/*
 * Asks an update server whether a newer Windows build of the application exists. The request
 * carries the product id and the running app version as JSON. GetResponseResult turns the reply
 * into an UpdatesResult. CheckUpdates posts synchronously through AppHelper.PostObjectAsJson.
 * CheckUpdatesAsync posts with a WebClient, and Client_UploadDataCompleted raises
 * CheckUpdatesCompleted. CheckUpdatesOnBackground hooks that event to show the update dialog, and
 * a static 14-day timer shows it again using the URL stored in RegProperties.
 */
using WelmeTia.Dialogs;
using System;
using System.Text;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using System.Windows;

namespace WelmeTia
{
    public class UpdateProcess
    {
        /// <summary>
        /// JavaScriptSerializer writes the public instance fields, so productId and version become
        /// the JSON keys; the const product ids are static and are not sent.
        /// </summary>
        public class CheckUpdatesRequest
        {
            public const int productId_Windows = 2;
            public const int productId_Mac = 3;
            public int productId;
            public string version;
             
        }

        /// <summary>
        /// Field names must match the server's JSON keys, because JavaScriptSerializer maps keys
        /// onto these fields by name.
        /// </summary>
        public class CheckUpdatesResponse
        {
            public int IsSuccess;
            public CheckUpdatesResult oResult;
            public CheckUpdatesException Exception;
        }

        public class CheckUpdatesResult
        {
            public int has_updates;
            public string download_url;
        }

        public class CheckUpdatesException
        {

        }

        public delegate void CheckUpdatesCompletedDelegate(UpdatesResult result);
        public event CheckUpdatesCompletedDelegate CheckUpdatesCompleted;

        public enum UpdatesStatus
        {
            NoUpdates = 0,
            HasUpdates = 1,
            ConnectionError = 2,
            ServerError = 3,
        }

        public class UpdatesResult
        {
            public UpdatesStatus Status;
            public string DownloadUrl;
        }

        public static string CheckUpdatesUrl
        {
            get { return AppHelper.GetServerUrl(@"https://register.updates.example/Autoupdate/Updates/CheckUpdates"); }
        }

        /// <summary>
        /// Failures while setting up the request are logged and are not rethrown.
        /// </summary>
        public static void CheckUpdatesOnBackground()
        {
            try
            {
                UpdateProcess updateProcess = new UpdateProcess();
                updateProcess.CheckUpdatesCompleted += CheckUpdatesOnBackground_CheckUpdatesCompleted;
                updateProcess.CheckUpdatesAsync();
            }
            catch (Exception ex)
            {
                AppHelper.LogAppend(ex);
            }
        }

        public UpdatesResult CheckUpdates()
        {
            // Starts as NoUpdates. Any exception from the post or from parsing turns it into
            // ConnectionError, so malformed JSON here reports ConnectionError rather than
            // ServerError.
            UpdatesResult result = new UpdatesResult() { Status = UpdatesStatus.NoUpdates };
            try
            {                  
                Version version = AppHelper.GetAppVersion();
                string url = CheckUpdatesUrl;
                CheckUpdatesRequest data = new CheckUpdatesRequest() { productId = CheckUpdatesRequest.productId_Windows, version = version.ToString() };
                string response = AppHelper.PostObjectAsJson(url, data);
                result = GetResponseResult(response);
            }
            catch (Exception ex)
            {
                AppHelper.LogAppend(ex);
                result.Status = UpdatesStatus.ConnectionError;
            }

            return result;
        }

        /// <summary>
        /// Returns as soon as the upload is started, and the result arrives later through
        /// Client_UploadDataCompleted. If setup throws, the event is raised at once with
        /// ConnectionError.
        /// </summary>
        public void CheckUpdatesAsync()
        {
            try
            {
                Version version = AppHelper.GetAppVersion();
                string url = CheckUpdatesUrl;
                CheckUpdatesRequest data = new CheckUpdatesRequest() { productId = CheckUpdatesRequest.productId_Windows, version = version.ToString() };
                using (var client = new WebClient())
                {
                    // ServicePointManager.SecurityProtocol is process-wide, so this setting also
                    // applies to later connections made elsewhere in the application.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; 
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string json = new JavaScriptSerializer().Serialize(data);
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    // The handler is attached before the upload starts, so the completion cannot
                    // be missed.
                    client.UploadDataCompleted += Client_UploadDataCompleted;
                    client.UploadDataAsync(new Uri(url), bytes);
                }
            }
            catch (Exception ex)
            {
                AppHelper.LogAppend(ex);
                if (CheckUpdatesCompleted != null)
                {
                    UpdatesResult response = new UpdatesResult() { Status = UpdatesStatus.ConnectionError };
                    CheckUpdatesCompleted(response);
                }
            }
        }
        
        /// <summary>
        /// Only a HasUpdates result with a non-empty URL shows the dialog; NoUpdates,
        /// ConnectionError and ServerError end silently.
        /// </summary>
        private static void CheckUpdatesOnBackground_CheckUpdatesCompleted(UpdatesResult result)
        {
            try
            {
                if (result.Status == UpdatesStatus.HasUpdates)
                {
                    string downloadUrl = result.DownloadUrl;
                    if (!string.IsNullOrEmpty(downloadUrl))
                    {
                        ShowUpdateDialog(downloadUrl);
                    }
                }
            }
            catch (Exception ex)
            {
                AppHelper.LogAppend(ex);
            }
        }

        /// <summary>
        /// Shared by all callers and created only once.
        /// </summary>
        private static DispatcherTimer m_UpdateRemindmeTimer;

        /// <summary>
        /// Repeated calls reuse the same timer instead of adding more Tick handlers.
        /// </summary>
        public static void StartUpdateRemindmeTimer()
        {
            if (m_UpdateRemindmeTimer == null)
            {
                m_UpdateRemindmeTimer = new DispatcherTimer();
                m_UpdateRemindmeTimer.Tick += UpdateRemindmeTimer_Tick;
                m_UpdateRemindmeTimer.Interval = new TimeSpan(14, 0, 0, 0, 0);   // 14 days
            }
            m_UpdateRemindmeTimer.Start();
        }

        private static void UpdateRemindmeTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopping first makes the reminder fire once until it is started again. The URL
                // is read at tick time, so an empty stored URL shows nothing.
                m_UpdateRemindmeTimer.Stop();
                string downloadUrl = RegProperties.UpdateDownloadUrl;
                if (!string.IsNullOrEmpty(downloadUrl))
                {
                    ShowUpdateDialog(downloadUrl);
                }
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes and uses the main window as owner, so the call
        /// needs the UI dispatcher thread.
        /// </summary>
        private static void ShowUpdateDialog(string downloadUrl)
        {
            Update dlg = new Update(downloadUrl);
            dlg.Owner = Application.Current.MainWindow;
            dlg.ShowDialog(); 
        }

        /// <summary>
        /// The response defaults to ConnectionError and stays so when e.Error is set or when
        /// reading and parsing the reply throws. Nothing is raised if no one has subscribed.
        /// </summary>
        private void Client_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            if (CheckUpdatesCompleted != null)
            {
                UpdatesResult response = new UpdatesResult() { Status = UpdatesStatus.ConnectionError };
                if (e.Error == null)
                {
                    try
                    {
                        // The reply is decoded as UTF-8, the same encoding used for the request
                        // body.
                        string result = Encoding.UTF8.GetString(e.Result);
                        response = GetResponseResult(result);
                    }
                    catch (Exception ex)
                    {
                        AppHelper.LogAppend(ex);
                    }
                }
                CheckUpdatesCompleted(response);
            }
        }

        /// <summary>
        /// Maps the reply as follows: a null reply, IsSuccess of 0 or a missing oResult gives
        /// ServerError; has_updates of 0 gives NoUpdates; a nonzero has_updates with a URL gives
        /// HasUpdates. For example, {"IsSuccess":1,"oResult":{"has_updates":1,"download_url":""}}
        /// yields ServerError. Deserialize throws on malformed input, and the caller handles that.
        /// </summary>
        private UpdatesResult GetResponseResult(string response)
        {
            UpdatesResult result = new UpdatesResult() { Status = UpdatesStatus.NoUpdates };
            CheckUpdatesResponse oResponse = new JavaScriptSerializer().Deserialize<CheckUpdatesResponse>(response);
            if ((oResponse != null) && (oResponse.IsSuccess != 0) && (oResponse.oResult != null))
            {
                if (oResponse.oResult.has_updates != 0)
                {
                    if (!string.IsNullOrEmpty(oResponse.oResult.download_url))
                    {                       
                        result.Status = UpdatesStatus.HasUpdates;
                        result.DownloadUrl = oResponse.oResult.download_url;
                    }
                    else
                    {
                        result.Status = UpdatesStatus.ServerError;
                    }
                }
            }
            else
            {
                result.Status = UpdatesStatus.ServerError;
            }
            return result;
        }
    }
}
