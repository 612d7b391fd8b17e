/*
 * Tests a monitoring Windows service against a local HTTP listener that stands in for its server,
 * driving start, session changes and stop the way the Service Control Manager would. Each test
 * writes the XML settings file the service reads, starts a fresh service, fires session changes
 * and then checks the form posts the listener recorded. The listener thread and the test share the
 * posts list, and Dispose closes the listener and deletes the settings file after every test. Two
 * further tests check the service's parameterless Get methods and its installer through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace OperMonitorSystem.Tests
{
    // The settings file lies in the working directory for every test, so they run one after another in this one class.
    public class MonitorServiceTests : IDisposable
    {
        // In the order of the types 1 to 6 that the service posts for them.
        private static readonly SessionChangeReason[] Reasons =
        {
            SessionChangeReason.SessionLogon, SessionChangeReason.SessionLogoff, SessionChangeReason.SessionLock,
            SessionChangeReason.SessionUnlock, SessionChangeReason.RemoteConnect, SessionChangeReason.RemoteDisconnect
        };
        private static readonly string SettingsFile = Path.Combine(Directory.GetCurrentDirectory(), "OperMonitorSystem.xml");

        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> posts = new List<string>();
        private readonly string server;

        // Takes the service's posts and answers at once, as the monitoring server does.
        public MonitorServiceTests()
        {
            // Binding to port 0 lets the system pick a free port, which is read back and released
            // so the HttpListener can claim it for this test's server address.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(server);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // GetContext throws once Dispose closes the listener, and the empty catch
                        // below then ends the loop and the thread.
                        HttpListenerContext context = listener.GetContext();
                        using (StreamReader reader = new StreamReader(context.Request.InputStream))
                        {
                            string body = reader.ReadToEnd();
                            // Each entry joins method, path, content type and body with spaces,
                            // which is the single string the tests match with StartsWith.
                            lock (posts) posts.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + context.Request.ContentType + " " + body);
                        }
                        // The post is recorded before this reply, so a caller that waits for the
                        // answer finds its entry already in the list.
                        context.Response.Close(new byte[] { (byte)'O', (byte)'K' }, false);
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
            File.Delete(SettingsFile);
        }

        // The service as the Service Control Manager drives it.
        private class Host : MonitorService
        {
            public void StartService() { OnStart(new string[0]); }
            public void StopService() { OnStop(); }
            public void Change(SessionChangeReason reason)
            {
                // SessionChangeDescription has no public constructor, so its non-public one is
                // called with the reason and session id 1.
                OnSessionChange((SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { reason, 1 }, null));
            }
            public void ChangeAll()
            {
                foreach (SessionChangeReason reason in Reasons) Change(reason);
            }
        }

        /// <summary>
        /// Each flag turns on the setting at the same index, which follows the Reasons order; a
        /// bool prints as True or False.
        /// </summary>
        private void WriteSettings(params bool[] send)
        {
            string[] names = { "SendLogOn", "SendLogOff", "SendLock", "SendUnLock", "SendRemoteConnect", "SendRemoteDisonnect" };
            File.WriteAllText(SettingsFile, "<OperMonitorSystem><Server>" + server + "</Server>" +
                string.Concat(names.Select((name, i) => "<" + name + ">" + send[i] + "</" + name + ">")) + "</OperMonitorSystem>");
        }

        private static Host Started()
        {
            Host host = new Host();
            host.StartService();
            return host;
        }

        [Fact]
        public void LogonPostsTheInventoryToReceiveData()
        {
            WriteSettings(true, false, false, false, false, false);
            Started().Change(SessionChangeReason.SessionLogon);
            string post = Assert.Single(posts);
            Assert.StartsWith("POST /receive_data.php application/x-www-form-urlencoded type=1&compname=" + Environment.MachineName + "&domain=", post);
            Assert.Contains("&computermodel=", post);
        }

        [Fact]
        public void EachReasonSendsItsOwnTypeOnlyWhenTurnedOn()
        {
            for (int i = 0; i < Reasons.Length; i++)
            {
                // For i = 2 this gives false, false, true, false, false, false, so only the third
                // setting is on while ChangeAll fires all six reasons.
                WriteSettings(Reasons.Select((reason, j) => j == i).ToArray());
                Started().ChangeAll();
                // The trailing ampersand keeps type=1 from also matching a longer number.
                Assert.StartsWith("POST /receive_data.php application/x-www-form-urlencoded type=" + (i + 1) + "&", Assert.Single(posts));
                posts.Clear();
            }
        }

        [Fact]
        public void MissingOrBrokenSettingsSendNothing()
        {
            // Two cases share one assertion: no settings file at all, then a full file with one
            // flag that is not True or False.
            File.Delete(SettingsFile);
            Started().ChangeAll();
            WriteSettings(true, true, true, true, true, true);
            // Only SendLock turns invalid, yet no post is expected for any reason, so one bad
            // value must stop every send.
            File.WriteAllText(SettingsFile, File.ReadAllText(SettingsFile).Replace(">True</SendLock>", ">yes</SendLock>"));
            Started().ChangeAll();
            Assert.Empty(posts);
        }

        [Fact]
        public void NothingIsSentAfterStop()
        {
            WriteSettings(true, true, true, true, true, true);
            // Settings turn everything on, so the empty list can only come from the stop.
            Host host = Started();
            host.StopService();
            host.ChangeAll();
            Assert.Empty(posts);
        }

        [Fact]
        public void InventoryCallsAllAnswer()
        {
            MonitorService service = new MonitorService();
            // Only public methods that MonitorService declares itself and whose names start with
            // Get are invoked, with no arguments, each expected to return a non-empty string.
            foreach (MethodInfo get in typeof(MonitorService).GetMethods().Where(m => m.DeclaringType == typeof(MonitorService) && m.Name.StartsWith("Get")))
                Assert.NotEmpty((string)get.Invoke(service, null));
        }

        [Fact]
        public void InstallerRegistersTheServiceAsLocalSystemStartingAutomatically()
        {
            // Single fails unless exactly one type in the service assembly carries RunInstaller
            // set to true.
            Type type = typeof(MonitorService).Assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false)
                .Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            Installer installer = (Installer)Activator.CreateInstance(type);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("Oper Monitor System by Daldebex", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }
    }
}
