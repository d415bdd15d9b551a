/*
 * Integration tests that seed a database and host CoreService through Program.Open on a free
 * loopback port. They call the service through a WCF channel, as the client would. One
 * ServiceFixture is shared by every test in the class, so all of them work on the same database
 * and host. The expected version values and update folder depend on the test config.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using RRClient.ServiceReference1;
using Xunit;

namespace Core.Tests
{
    /// <summary>The server as Program opens it on a loopback port, called as the client calls it.</summary>
    public sealed class ServiceFixture : IDisposable
    {
        private readonly ServiceHost host;
        private readonly ChannelFactory<ICoreService> factory;
        public readonly ICoreService Service;

        public ServiceFixture()
        {
            TestDatabase.Create("service-tests.db");
            var db = new DatabaseManager();
            db.AddUser("ann", "secret", "127.0.0.1");
            db.AddUser("bob", "secret", "127.0.0.1");
            int bob = db.GetLoginID("bob", "secret");
            // Three requests by bob, two of them with "bike", so a search by ann finds two, and a
            // random pick can return all three.
            foreach (string message in new[] { "a red bike", "a car", "a blue bike" })
                db.AddRequest(new Requests { Id = db.GetNextIdForRequests(), UserId = bob, Message = message, DateStamp = DateTime.Now });
            for (int i = 0; i < 3; i++)
                db.AddNews(new News { Region = 1, DateStamp = DateTime.Now.AddMinutes(i), Message = "news " + i });
            // The region 2 news is the newest of all, so GetLastNews must filter by region for the
            // news test to pass.
            db.AddNews(new News { Region = 2, DateStamp = DateTime.Now.AddHours(1), Message = "elsewhere" });
            db.Dispose();

            // Port 0 lets the OS pick a free port; the listener stops right away so the host can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string address = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/CoreService";
            listener.Stop();
            host = Program.Open(address);
            factory = new ChannelFactory<ICoreService>(new BasicHttpBinding(), new EndpointAddress(address));
            Service = factory.CreateChannel();
        }

        public void Dispose()
        {
            // The client channel closes before the host it talks to.
            factory.Close();
            host.Close();
        }
    }

    public class CoreServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ICoreService service;

        public CoreServiceTests(ServiceFixture fixture)
        {
            service = fixture.Service;
        }

        [Fact]
        public void TokensLiveUntilDestroyed()
        {
            string token = service.GetToken("ann", "secret", "");
            // A second login while the session lives returns the same token.
            Assert.Equal(token, service.GetToken("ann", "secret", ""));
            Assert.InRange(service.GetTokenExpiried(token).Value, DateTime.Now.AddHours(23), DateTime.Now.AddDays(1));

            Assert.True(service.DestroyToken(token));
            Assert.False(service.DestroyToken(token));
            Assert.Null(service.GetTokenExpiried(token));
            // After the token is destroyed, a login creates a new session with a new token.
            Assert.NotEqual(token, service.GetToken("ann", "secret", ""));
            Assert.Null(service.GetToken("ann", "wrong", ""));
        }

        [Fact]
        public void TwoChatsMeetTalkAndOneLeaves()
        {
            string first = service.CreateChat("");
            // No other chat is waiting, so the first chat stays unpaired. The second then pairs
            // with it, and the first sees the pairing on its next call.
            Assert.False(service.FindOrExistStranger(first));
            string second = service.CreateChat("");
            Assert.True(service.FindOrExistStranger(second));
            Assert.True(service.FindOrExistStranger(first));
            int[] ids = service.GetChatIds(first);
            Assert.Equal(new[] { ids[1], ids[0] }, service.GetChatIds(second));

            Assert.True(service.AddChatMessage(first, "hi"));
            Assert.True(service.AddChatMessage(second, "hey"));
            ChatMessages[] messages = service.GetChatMessages(second, 0);
            Assert.Equal(new[] { "hi", "hey" }, messages.Select(m => m.Message));
            // Passing the first message's Id as afterId leaves only the later one.
            Assert.Equal(new[] { "hey" }, service.GetChatMessages(first, messages[0].Id).Select(m => m.Message));

            Assert.Equal(1, service.UpdateChatSession(first, true));
            Assert.Equal(1, service.UpdateChatSession(second, false));
            // The second chat reported false, so the first now sees its partner gone.
            Assert.Equal(0, service.UpdateChatSession(first, true));
        }

        [Fact]
        public void UnknownChatTokensAreRefused()
        {
            Assert.False(service.FindOrExistStranger("unknown"));
            Assert.Equal(-1, service.UpdateChatSession("unknown", true));
            Assert.False(service.AddChatMessage("unknown", "hi"));
            Assert.Null(service.GetChatMessages("unknown", 0));
            Assert.Null(service.GetChatIds("unknown"));
        }

        [Fact]
        public void LastNewsAreTheNewestOfTheRegion()
        {
            // The two newest of region 1, newest first; "elsewhere" is in region 2.
            Assert.Equal(new[] { "news 2", "news 1" }, service.GetLastNews().Select(n => n.Message));

            // open counts the process's handles on the database after one call. The next 20 calls
            // may raise that by at most 3, so a connection left open on each call fails the test.
            int open = OpenHandles("service-tests.db"), most = 0;
            for (int i = 0; i < 20; i++)
            {
                service.GetLastNews();
                most = Math.Max(most, OpenHandles("service-tests.db"));
            }
            Assert.InRange(most, 0, open + 3);
        }

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static int OpenHandles(string file)
        {
            var buffer = new byte[4096];
            return Directory.GetFileSystemEntries("/proc/self/fd")
                .Count(fd => readlink(fd, buffer, buffer.Length) is int n && n > 0 && Encoding.UTF8.GetString(buffer, 0, n).EndsWith("/" + file));
        }

        [Fact]
        public void RequestsOfOthersAreFoundWithAValidToken()
        {
            string token = service.GetToken("ann", "secret", "");
            DataRequestWithUserName[] found = service.FindRequest(token, "bike", 0, 10);
            Assert.Equal(new[] { "a red bike", "a blue bike" }, found.Select(r => r.Message));
            Assert.All(found, r => Assert.Equal("bob", r.UserName));
            // A count of 5 exceeds bob's three requests, so all three come back.
            Assert.Equal(3, service.GetRandomRequests(token, 5).Length);

            Assert.Null(service.FindRequest("unknown", "bike", 0, 10));
            Assert.Null(service.GetRandomRequests("unknown", 5));
        }

        [Fact]
        public void UpdatesComeFromTheSettingsAndTheUpdateFolder()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates-tests");
            Directory.CreateDirectory(folder);
            // The test config is expected to name updates-tests as UpdateFolder and to set the
            // versions checked below.
            File.WriteAllBytes(Path.Combine(folder, "RRClient.exe"), new byte[] { 1, 2, 3 });

            Assert.Equal("1.2.3", service.GetCurrentVersion());
            Assert.Equal(12, service.GetClientCurrentVersion());
            Assert.Equal(3, service.GetAutoupdaterCurrentVersion());
            Assert.Equal(new[] { "RRClient.exe" }, service.GetFilesForDownload());
            Assert.Equal(new byte[] { 1, 2, 3 }, service.GetUpdatedFile("RRClient.exe"));
        }
    }
}
