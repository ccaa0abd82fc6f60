/*
 * Tests UpdateProcess's update check against the stub update server on a loopback port. The
 * constructor points RegProperties.ServerUrl at that port, and Dispose restores the old URL and
 * stops any server. The last test answers with a bare HttpListener that sends non-JSON, to show
 * that a malformed answer also ends as a connection error.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UpdateServer;
using Xunit;

namespace WelmeTia.Tests
{
    // the update check through UpdateProcess, against the update server's stand-in on 127.0.0.1
    public class UpdateProcessTests : IDisposable
    {
        private readonly string m_OldServerUrl = RegProperties.ServerUrl;
        private readonly string m_Address;
        private Server m_Server;

        public UpdateProcessTests()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once and only
            // the number is kept.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            m_Address = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();
            RegProperties.ServerUrl = m_Address;
        }

        public void Dispose()
        {
            if (m_Server != null)
            {
                m_Server.Stop();
            }
            RegProperties.ServerUrl = m_OldServerUrl ?? "";
        }

        private void StartServer(string latestVersion)
        {
            // The download URL, m_Address plus WelmeTia.exe, is what the theory compares against.
            m_Server = new Server(m_Address, latestVersion, m_Address + "WelmeTia.exe", m_Address + "buy");
            m_Server.Start();
        }

        [Theory]
        [InlineData("1.0.19.0", UpdateProcess.UpdatesStatus.HasUpdates, true)]
        [InlineData("1.0.18.0", UpdateProcess.UpdatesStatus.NoUpdates, false)]
        public void CheckUpdatesComparesWithTheServersLatestVersion(string latestVersion, UpdateProcess.UpdatesStatus expected, bool hasDownload)
        {
            StartServer(latestVersion);

            UpdateProcess.UpdatesResult result = new UpdateProcess().CheckUpdates();

            Assert.Equal(expected, result.Status);
            // With no update the stub sends a null download_url, and DownloadUrl is expected to be
            // null too.
            Assert.Equal(hasDownload ? m_Address + "WelmeTia.exe" : null, result.DownloadUrl);
        }

        [Fact]
        public void CheckUpdatesWithNoServerIsAConnectionError()
        {
            // No server is started, so nothing listens on the port chosen in the constructor.
            Assert.Equal(UpdateProcess.UpdatesStatus.ConnectionError, new UpdateProcess().CheckUpdates().Status);
        }

        [Fact]
        public void CheckUpdatesAsyncRaisesCompletedWithTheUpdate()
        {
            StartServer("2.0.0.0");
            UpdateProcess.UpdatesResult result = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            UpdateProcess process = new UpdateProcess();
            // The handler stores the result and sets the event, and the test waits for up to 10 s.
            process.CheckUpdatesCompleted += r => { result = r; done.Set(); };

            process.CheckUpdatesAsync();

            Assert.True(done.Wait(10000));
            Assert.Equal(UpdateProcess.UpdatesStatus.HasUpdates, result.Status);
        }

        [Fact]
        public void CheckUpdatesAsyncWithAnAnswerThatIsNoJsonCompletesAsAConnectionError()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(m_Address);
            listener.Start();
            // This answers a single request with "<html>", which is not JSON.
            listener.BeginGetContext(r =>
            {
                HttpListenerContext context = listener.EndGetContext(r);
                byte[] data = Encoding.UTF8.GetBytes("<html>");
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }, null);
            UpdateProcess.UpdatesResult result = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            UpdateProcess process = new UpdateProcess();
            process.CheckUpdatesCompleted += r => { result = r; done.Set(); };

            process.CheckUpdatesAsync();

            bool completed = done.Wait(10000);
            // The listener is closed before the asserts, so it shuts even when they fail.
            listener.Close();
            Assert.True(completed);
            Assert.Equal(UpdateProcess.UpdatesStatus.ConnectionError, result.Status);
        }
    }
}
