/*
 * Runs the AliyunIpPush service class, both in-process and under mono-service, against a
 * StandInServer that answers the IP lookup and the DNS API on one loopback port. xUnit builds a
 * new instance for each test, so each test gets a fresh server loaded from records.txt,
 * ALIDNS_ENDPOINT aimed at it, no config.ini and a freshly written service key. A test then writes
 * config.ini, creates Service1 or calls its timer handler, and checks two things: the log text
 * written during that call, and the record values the server now holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using StandIn;
using Xunit;

namespace AliyunIpPush.Tests
{
    /// <summary>
    /// The built exe is installed where it was built, so its install folder is this test's own folder:
    /// config.ini and the log file land here. The registry is a temporary one.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private static readonly string InstallDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Exe = Path.Combine(InstallDir, "AliyunIpPush.exe");
        private static readonly string Ini = Path.Combine(InstallDir, "config.ini");
        private static readonly string Log = Path.Combine(InstallDir, "AliyunIpPush.log");
        /// <summary>
        /// Field initializers run before the constructor body, so the server and the port from
        /// FreePort both exist before Start binds them together.
        /// </summary>
        private readonly StandInServer server = new StandInServer(Path.Combine(InstallDir, "records.txt"), "testKeyId", "testSecret");
        private readonly int port = FreePort();

        static ServiceTests()
        {
            // A static constructor runs before the first instance constructor, so the variable is
            // set before any ServiceRegistration.Install call writes a key.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "AliyunIpPush.Tests." + Guid.NewGuid()));
        }

        public ServiceTests()
        {
            server.Start(port);
            // The stub DefaultAcsClient reads this variable on every call, so API requests reach
            // this test's own server.
            Environment.SetEnvironmentVariable("ALIDNS_ENDPOINT", "http://127.0.0.1:" + port + "/");
            // The first-start test needs config.ini to be absent; every other test writes its own
            // file afterwards.
            File.Delete(Ini);
            ServiceRegistration.Install(Exe);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Port 0 makes the OS pick a port; stopping the listener frees that port for
        /// StandInServer, or leaves it unused so connections to it fail.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WriteConfig(string secret, int lookupPort)
        {
            File.WriteAllText(Ini, "[Aliyun_config]\nregionId = cn-hangzhou\naccessKeyId = testKeyId\naccessKeySecret = " + secret
                + "\ndomain = example.com\n[soft_config]\nTimeOut = 1\nurl = http://127.0.0.1:" + lookupPort + "/?ip=myip\n");
        }

        private static string LogOf(Action action)
        {
            // The log is only ever appended to, so the file's byte length before the action marks
            // where that action's own lines begin; a missing log counts as 0.
            long start = File.Exists(Log) ? new FileInfo(Log).Length : 0;
            action();
            // FileShare.ReadWrite lets the file open while the service may still hold it for
            // writing.
            using (FileStream stream = new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(start, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private string[] Values(string domain)
        {
            // UpdateDomainRecord changes these Record objects in place, so each call shows the
            // current values.
            return server.Domains[domain].Select(r => r.Value).ToArray();
        }

        [Fact]
        public void InstallThenFirstStartWritesTemplateConfigAndUninstallRemovesKey()
        {
            // Only the constructor runs, with config.ini deleted, so it must write the template
            // and log a config error.
            string log = LogOf(() => new Service1());

            string ini = File.ReadAllText(Ini);
            foreach (string key in new[] { "[Aliyun_config]", "regionId", "accessKeyId", "accessKeySecret", "domain", "[soft_config]", "TimeOut" })
            {
                Assert.Contains(key, ini);
            }
            Assert.Contains("配置文件出错", log);
            ServiceRegistration.Uninstall(Exe);
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\AliyunIpPush"));
        }

        [Fact]
        public void StartWithAnUnreadableConfigKeepsIt()
        {
            // Covers a TimeOut that is not a number and a TimeOut that is missing; in both cases
            // the file must stay byte for byte.
            foreach (string timeOut in new[] { "TimeOut = 5s\n", "" })
            {
                string ini = "[Aliyun_config]\naccessKeyId = mine\n[soft_config]\n" + timeOut;
                File.WriteAllText(Ini, ini);
                Assert.Contains("配置文件出错", LogOf(() => new Service1()));
                Assert.Equal(ini, File.ReadAllText(Ini));
            }
        }

        [Fact]
        public void TickRewritesTheDomainsRecordsOnceThenSeesNoChange()
        {
            WriteConfig("testSecret", port);
            Service1 service = new Service1();
            // This snapshot proves the tick changes records under example.com only.
            string[] other = Values("example.org");

            Assert.Contains("Ip地址已更新", LogOf(() => service._MyTimerElapsed(null, null)));
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.1", "mail.example.com" }, Values("example.com"));
            Assert.Equal(other, Values("example.org"));

            string second = LogOf(() => service._MyTimerElapsed(null, null));
            Assert.Contains("Ip地址无变化", second);
            Assert.DoesNotContain("已更新", second);
        }

        [Fact]
        public void TickErrorsLeaveEveryRecordAsItWas()
        {
            string[] before = Values("example.com");

            // Nothing listens on a fresh FreePort, so the IP lookup fails before any DNS call is
            // made.
            WriteConfig("testSecret", FreePort());
            Assert.Contains("未获取到IP地址", LogOf(() => new Service1()._MyTimerElapsed(null, null)));
            Assert.Equal(before, Values("example.com"));

            // With the wrong secret the server returns 400 with SignatureDoesNotMatch, and the
            // stub client throws a ClientException whose message carries that code.
            WriteConfig("wrongSecret", port);
            Assert.Contains("SignatureDoesNotMatch", LogOf(() => new Service1()._MyTimerElapsed(null, null)));
            Assert.Equal(before, Values("example.com"));
        }

        [Fact]
        public void MonoServiceStartsPollsAndStops()
        {
            WriteConfig("testSecret", port);
            string lockFile = Path.Combine(Path.GetTempPath(), "AliyunIpPush.Tests." + port + ".lock");
            string log = LogOf(() =>
            {
                Process.Start("mono-service", "-l:" + lockFile + " -d:" + InstallDir + " AliyunIpPush.exe").WaitForExit();
                // The loop polls for up to 100 × 200 ms = 20 s, until the background service has
                // rewritten the second record.
                for (int i = 0; i < 100 && Values("example.com")[1] != "127.0.0.1"; i++)
                {
                    Thread.Sleep(200);
                }
                Thread.Sleep(1000);
                Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                // The loop waits up to 10 s for mono-service to remove its lock file after kill,
                // before LogOf reads the log.
                for (int i = 0; i < 50 && File.Exists(lockFile); i++)
                {
                    Thread.Sleep(200);
                }
            });

            Assert.Contains("服务运行.", log);
            Assert.Contains("Ip地址已更新", log);
            Assert.Contains("服务停止.", log);
        }
    }
}
