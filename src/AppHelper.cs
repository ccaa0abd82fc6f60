/*
 * Gathers the static helpers the window code calls. They look up strings in the WelmeTia.Strings
 * resources, send an object as a JSON POST with WebClient, and swap an address's scheme and host
 * for the configured server. They also append timestamped lines to a per-user log file and open a
 * modal message box, the app version or the Bluetooth settings page. The error handler only writes
 * to that log, so callers that catch an exception keep running and the user sees nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using WelmeTia.Dialogs;

namespace WelmeTia
{
    public static class AppHelper
    {
        /// <summary>
        /// GetString answers null for a key that isn't in the resources, and callers pass that
        /// result straight to labels or to string.Format.
        /// </summary>
        private static readonly ResourceManager m_Strings = new ResourceManager("WelmeTia.Strings", typeof(AppHelper).Assembly);
        /// <summary>
        /// Resolves to a WelmeTia folder under the user's local application data, so each Windows
        /// user gets their own log.
        /// </summary>
        private static readonly string m_LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelmeTia", "WelmeTia.log");

        public static string GetResource(string key)
        {
            return m_Strings.GetString(key);
        }

        // posts the object as JSON and answers the response text
        public static string PostObjectAsJson(string url, object data)
        {
            using (WebClient wc = new WebClient())
            {
                // This setting belongs to ServicePointManager and applies to the whole process, so
                // it also governs every later connection, not just this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data));
                // UploadData without a method argument sends a POST, and it throws a WebException
                // to the caller when the request fails.
                return Encoding.UTF8.GetString(wc.UploadData(url, json));
            }
        }

        // the address with its scheme and host replaced by the ServerUrl setting, when that is set
        public static string GetServerUrl(string url)
        {
            string server = RegProperties.ServerUrl;
            // The trailing slash is trimmed because PathAndQuery starts with "/", so the joined
            // address doesn't get a double slash. The url is parsed only when a server is set, and
            // a relative url then throws UriFormatException.
            return string.IsNullOrEmpty(server) ? url : server.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        public static void LogAppend(string text)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so it can run
                // before every write.
                Directory.CreateDirectory(Path.GetDirectoryName(m_LogPath));
                File.AppendAllText(m_LogPath, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, text, Environment.NewLine));
            }
            catch (Exception)
            {
                // a log that can't be written is no reason to stop the program
            }
        }

        public static void LogAppend(Exception ex)
        {
            LogAppend(ex.ToString());
        }

        // errors from timers and background paths are logged, no window is opened
        public static void ErrorHandler(Exception ex, bool silent)
        {
            // The silent flag isn't read, so every call only logs.
            LogAppend(ex);
        }

        public static void ShowMsgBox(string text, MsgBox.MsgBoxType type)
        {
            MsgBox msgBox = new MsgBox(text, type);
            msgBox.Owner = Application.Current.MainWindow;
            msgBox.ShowDialog();
        }

        public static Version GetAppVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        public static void DisplayBluetoothSettings()
        {
            Process.Start("ms-settings:bluetooth");
        }
    }
}
