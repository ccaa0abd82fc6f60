// Stand-in for the vendor's update and licence servers, which can't be had here.
// It answers the update check by comparing the version asked about with the latest one it
// was started with, refuses every licence key, and answers the buy page it was started with.
// Start: UpdateServer.exe http://127.0.0.1:PORT/ LATEST_VERSION DOWNLOAD_URL BUY_URL
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace UpdateServer
{
    public class Server
    {
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly Version m_LatestVersion;
        private readonly string m_DownloadUrl;
        private readonly string m_BuyUrl;

        public Server(string address, string latestVersion, string downloadUrl, string buyUrl)
        {
            m_Listener.Prefixes.Add(address);
            m_LatestVersion = new Version(latestVersion);
            m_DownloadUrl = downloadUrl;
            m_BuyUrl = buyUrl;
        }

        public static void Main(string[] args)
        {
            Server server = new Server(args[0], args[1], args[2], args[3]);
            server.Start();
            Console.WriteLine("Listening on {0}; Enter stops.", args[0]);
            Console.ReadLine();
            server.Stop();
        }

        public void Start()
        {
            m_Listener.Start();
            m_Listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = m_Listener.EndGetContext(result);
                m_Listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return; // stopped
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            object answer = null;
            switch (context.Request.Url.AbsolutePath)
            {
                case "/Autoupdate/Updates/CheckUpdates":
                    Dictionary<string, object> request = serializer.Deserialize<Dictionary<string, object>>(body);
                    bool older = new Version((string)request["version"]) < m_LatestVersion;
                    answer = new { IsSuccess = 1, oResult = new { has_updates = older ? 1 : 0, download_url = older ? m_DownloadUrl : null } };
                    break;
                case "/ExternalActivation/ActivateLicense/Activate":
                    answer = new { IsSuccess = 1, oResult = new { result = 0, result_str = "Invalid License" } };
                    break;
                case "/ExternalActivation/BuyLicense/GetUrl":
                    answer = new { IsSuccess = 1, oResult = new { url = m_BuyUrl } };
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
            }

            byte[] data = Encoding.UTF8.GetBytes(answer == null ? "" : serializer.Serialize(answer));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
