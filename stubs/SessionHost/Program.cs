// Stand-in for the Windows Service Control Manager's session notifications, which no service host here delivers
// (mono-service sends start and stop only). It starts a MonitorService as the SCM does, hands it one session change
// for each argument, named as in SessionChangeReason, and stops it.
// Run from its output folder: mono SessionHost.exe SessionLogon SessionLock SessionUnlock SessionLogoff
using System;
using System.Reflection;
using System.ServiceProcess;
using OperMonitorSystem;

namespace SessionHost
{
    static class Program
    {
        static void Main(string[] args)
        {
            SessionChangeReason[] reasons = Array.ConvertAll(args, arg => (SessionChangeReason)Enum.Parse(typeof(SessionChangeReason), arg));
            MonitorService service = new MonitorService();
            Call(service, "OnStart", (object)new string[0]);
            foreach (SessionChangeReason reason in reasons)
            {
                Call(service, "OnSessionChange", Activator.CreateInstance(typeof(SessionChangeDescription),
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { reason, 1 }, null));
            }
            Call(service, "OnStop");
        }

        static void Call(MonitorService service, string method, params object[] parameters)
        {
            typeof(MonitorService).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, parameters);
        }
    }
}
