/*
 * Runs as a Windows service that watches session events (logon, logoff, lock, unlock, remote
 * connect and disconnect) and, for each event type switched on in an XML settings file, posts a
 * form to a configured server describing the machine and its user. OnStart loads the settings into
 * fields once, OnSessionChange checks those fields and calls UploadData, and UploadData calls
 * every Get* helper to build the form body. Each helper catches its own errors and returns "none",
 * so one failed query still leaves the rest of the report. OnStop clears the settings, so a
 * restart is needed to pick up file changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Xml.Linq;
using System.DirectoryServices.AccountManagement;

namespace OperMonitorSystem
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // ServiceBase.Run blocks and hands control to the Service Control Manager, which then
            // drives OnStart, OnSessionChange and OnStop.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new MonitorService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }

    /// <summary>
    /// RunInstaller(true) lets installer tools find this class and register the service as
    /// LocalSystem with automatic start.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        public ProjectInstaller()
        {
            InitializeComponent();

        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstaller1 
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // 
            // serviceInstaller1 
            // 
            this.serviceInstaller1.Description = "Monitor Opers of users";
            this.serviceInstaller1.DisplayName = "Oper Monitor System by Daldebex";
            this.serviceInstaller1.ServiceName = "Oper Monitor System by Daldebex";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					  this.serviceProcessInstaller1, this.serviceInstaller1 });

        }
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        #endregion

    }

    public class MonitorService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// GetFolderPath returns the Windows folder without a trailing separator, hence the added
        /// backslash before the file name.
        /// </summary>
        private string SettingsFile = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\OperMonitorSystem.xml";
        /// <summary>
        /// UploadData appends "receive_data.php" directly, so this value must end with a slash for
        /// the script to land under the intended path.
        /// </summary>
        private string Server = "";
        private bool LogOn = false;
        private bool LogOff = false;
        private bool Lock = false;
        private bool UnLock = false;
        private bool RemoteConnect = false;
        private bool RemoteDisconnect = false;
        /// <summary>
        /// Gates OnSessionChange: while false, no event is reported, whatever the other flags hold.
        /// </summary>
        private bool SettingsLoaded = false;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Oper Monitor System by Daldebex";
        }
        #endregion
        public MonitorService()
        {
            InitializeComponent();
            this.ServiceName = "OperMonitorSystem";
            // Without this flag the service would never receive OnSessionChange calls.
            this.CanHandleSessionChangeEvent = true;
            this.AutoLog = true;
            this.CanHandlePowerEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.CanStop = true;
        }

        /// <summary>
        /// Reads the server base and six boolean switches from the settings file into the fields.
        /// </summary>
        public void LoadSettingsFile()
        {
            try
            {
                XDocument xdoc = XDocument.Load(SettingsFile);
                // Element returns null for a missing node, so any absent element makes the later
                // .Value throw and drops into the catch.
                XElement xServer = xdoc.Element("OperMonitorSystem").Element("Server");
                XElement xLogOn = xdoc.Element("OperMonitorSystem").Element("SendLogOn");
                XElement xLogOff = xdoc.Element("OperMonitorSystem").Element("SendLogOff");
                XElement xLock = xdoc.Element("OperMonitorSystem").Element("SendLock");
                XElement xUnLock = xdoc.Element("OperMonitorSystem").Element("SendUnLock");
                XElement xRemoteConnect = xdoc.Element("OperMonitorSystem").Element("SendRemoteConnect");
                XElement xRemoteDisconnect = xdoc.Element("OperMonitorSystem").Element("SendRemoteDisonnect");
                Server = xServer.Value;
                // Convert.ToBoolean accepts only "true" or "false" (case-insensitive, surrounding
                // spaces allowed); any other text throws FormatException.
                LogOn = Convert.ToBoolean(xLogOn.Value);
                LogOff = Convert.ToBoolean(xLogOff.Value);
                Lock = Convert.ToBoolean(xLock.Value);
                UnLock = Convert.ToBoolean(xUnLock.Value);
                RemoteConnect = Convert.ToBoolean(xRemoteConnect.Value);
                RemoteDisconnect = Convert.ToBoolean(xRemoteDisconnect.Value);
                SettingsLoaded = true;
            }
            catch
            {
                // Resets every field, including ones assigned before a later failure, so a bad
                // file leaves reporting fully off rather than half set.
                SettingsLoaded = false;
                LogOn = false;
                LogOff = false;
                Lock = false;
                UnLock = false;
                RemoteConnect = false;
                RemoteDisconnect = false;
                Server = "";
            }
        }

        protected override void OnStart(string[] args)
        {
            LoadSettingsFile();
        }

        protected override void OnStop()
        {
            SettingsLoaded = false;
            LogOn = false;
            LogOff = false;
            Lock = false;
            UnLock = false;
            RemoteConnect = false;
            RemoteDisconnect = false;
            Server = "";

        }

        /// <summary>
        /// Maps each watched reason to a one-digit type code sent as "type": logon 1, logoff 2,
        /// lock 3, unlock 4, remote connect 5, remote disconnect 6; other reasons send nothing but
        /// still reach the base handler.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if (!SettingsLoaded) return;
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    if (LogOn)
                    {
                        UploadData("1");
                    }
                    break;
                case SessionChangeReason.SessionLogoff:
                    if (LogOff)
                    {
                        UploadData("2");
                    }
                    break;
                case SessionChangeReason.SessionLock:
                    if (Lock)
                    {
                        UploadData("3");
                    }
                    break;
                case SessionChangeReason.SessionUnlock:
                    if (UnLock)
                    {
                        UploadData("4");
                    }
                    break;
                case SessionChangeReason.RemoteConnect:
                    if (RemoteConnect)
                    {
                        UploadData("5");
                    }
                    break;
                case SessionChangeReason.RemoteDisconnect:
                    if (RemoteDisconnect)
                    {
                        UploadData("6");
                    }
                    break;
            }
            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// Sends a single form post synchronously on the session-change callback, so that callback
        /// waits until every WMI query and the HTTP request have finished.
        /// </summary>
        public void UploadData(string type)
        {
            try
            {
                string url = Server + "receive_data.php";
                // Every value except the type digit is URL-encoded because names, serials and
                // model strings can hold spaces, ampersands or backslashes.
                string postData = "type=" + type + "&compname=" + WebUtility.UrlEncode(GetCompname()) + "&domain=" + WebUtility.UrlEncode(GetDomain()) + "&osversion=" + WebUtility.UrlEncode(GetOsVersion()) + "&ram=" +
                    WebUtility.UrlEncode(GetRam()) + "&processor=" + WebUtility.UrlEncode(GetProcessor()) + "&videocard=" + WebUtility.UrlEncode(GetVideoCard()) + "&hdd=" + WebUtility.UrlEncode(GetDiskSize()) + "&ipaddress=" + WebUtility.UrlEncode(GetIp()) +
                    "&login=" + WebUtility.UrlEncode(GetLogin()) + "&serialnumber=" + WebUtility.UrlEncode(GetSerialNumber()) + "&diskserial=" + WebUtility.UrlEncode(GetDiskSerial()) + "&computermodel=" + WebUtility.UrlEncode(GetComputerModel());
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    wc.UploadString(url, postData);
                }
            }
            catch
            {

            }
        }
        public string GetComputerModel()
        {
            string model = "";
            try
            {
                // If the query returns several objects, the loop keeps the last one's value.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem"))
                using (ManagementObjectCollection results = searcher.Get())
                foreach (ManagementObject queryObj in results)
                {
                    // A null Model makes ToString throw, which yields "none" through the catch.
                    model = queryObj["Model"].ToString();
                }
            }
            catch
            {
                return "none";
            }
            // "none" is the shared fallback used by every helper, so the server gets a non-empty
            // field even when data is missing.
            if (model == "") return "none";
            else return model;
        }

        public string GetCompname()
        {
            string compname = "";
            try
            {
                compname = System.Environment.MachineName;
            }
            catch
            {
                return "none";
            }
            if (compname == "") return "none";
            else return compname;
        }
        public string GetDomain()
        {
            string domain = "";
            try
            {
                // Reports the domain of the account this process runs under, set by the installer
                // to LocalSystem, not that of the user whose session changed.
                domain = System.Environment.UserDomainName;
            }
            catch
            {
                return "none";
            }
            if (domain == "") return "none";
            else return domain;
        }
        public string GetLogin()
        {
            string login = "";
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem"))

                using (ManagementObjectCollection results = searcher.Get())
                foreach (ManagementObject queryObj in results)
                {
                    // Win32_ComputerSystem.UserName can be null when no user is reported, and the
                    // null check leaves login empty so "none" is returned.
                    if (queryObj["UserName"] != null) login = queryObj["UserName"].ToString();
                }
            }
            catch
            {
                return "none";
            }
            if (login == "") return "none";
            else return login;
        }
        public string GetDisplayName()
        {
            string displayname = "";
            try
            {
                // UserPrincipal.Current resolves the identity of the process's own account; any
                // lookup failure returns "none".
                displayname = UserPrincipal.Current.DisplayName;
            }
            catch
            {
                return "none";
            }
            if (displayname == "") return "none";
            else return displayname;
        }
        public string GetRam()
        {
            double value = 0;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PhysicalMemory"))
                using (ManagementObjectCollection results = searcher.Get())
                foreach (ManagementObject queryObj in results)
                {
                    // Sums the installed memory modules in GiB, rounding each to two decimals
                    // before adding; two 8589934592-byte modules give 8 + 8 = 16, returned as
                    // "16".
                    value += Math.Round(Convert.ToDouble(queryObj["Capacity"]) / 1024 / 1024 / 1024, 2);
                }
            }
            catch
            {
                return "none";
            }

            // No modules gives "0", not "none"; ToString uses the current culture, so the decimal
            // separator may be a comma.
            return value.ToString();
        }
        public string GetProcessor()
        {
            string name = "";
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor"))
                using (ManagementObjectCollection results = searcher.Get())
                foreach (ManagementObject queryObj in results)
                {
                    // On a machine with several processors, the last one's name is kept.
                    name = queryObj["Name"].ToString();

                }
            }
            catch
            {
                return "none";
            }
            if (name == "") return "none";
            else return name;
        }
        public string GetDiskSize()
        {
            double size = 0;
            try
            {
                using (ManagementObjectSearcher hd = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive"))
                using (ManagementObjectCollection results = hd.Get())
                foreach (ManagementObject wmi_HD in results)
                {
                    // Totals all physical drives; a 500107862016-byte drive adds 500107862016 /
                    // 1073741824 ≈ 465.7617, rounded to 465.76.
                    size += Math.Round((Convert.ToDouble(wmi_HD["Size"]) / 1024 / 1024 / 1024), 2);

                }
            }
            catch
            {
                return "none";
            }
            return size.ToString();
        }

        public string GetDiskSerial()
        {
            string serial = "";
            try
            {
                using (ManagementObjectSearcher hd = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive"))
                using (ManagementObjectCollection results = hd.Get())
                foreach (ManagementObject wmi_HD in results)
                {
                    // Keeps the serial of the last drive that reports one, so a multi-disk machine
                    // reports only one serial.
                    if (wmi_HD["SerialNumber"] != null) serial = wmi_HD["SerialNumber"].ToString();

                }
            }
            catch
            {
                return "none";
            }
            if (serial == "") return "none";
            else return serial;
        }

        public string GetVideoCard()
        {
            string VideoCard = "";
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_VideoController"))
                using (ManagementObjectCollection results = searcher.Get())
                foreach (ManagementObject queryObj in results)
                {
                    // Keeps the last adapter with a non-null VideoProcessor value.
                    if (queryObj["VideoProcessor"] != null) VideoCard = queryObj["VideoProcessor"].ToString();

                }
            }
            catch
            {
                return "none";
            }
            if (VideoCard == "") return "none";
            else return VideoCard;
        }

        public string GetIp()
        {
            string ip = "";
            try
            {

                IPAddress[] ipAddress = Dns.GetHostAddresses(Dns.GetHostName());

                foreach (IPAddress address in ipAddress)
                {
                    // Only IPv4 addresses count, and the last one in the DNS result wins; a host
                    // with only IPv6 addresses returns "none".
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ip = address.ToString();
                    }
                }
            }
            catch
            {
                return "none";
            }
            if (ip == "") return "none";
            else return ip;
        }

        public string GetOsVersion()
        {
            string OsName = "";
            try
            {
                OperatingSystem os = Environment.OSVersion;

                Version vs = os.Version;
                // Windows 10 and 11 both report 10.0, so the build number splits them: 10.0.22631
                // gives "Windows 11" and 10.0.19045 gives "Windows 10".
                if (vs.Major == 10 && vs.Minor == 0)
                    OsName = vs.Build >= 22000 ? "Windows 11" : "Windows 10";

                else if (vs.Major == 6 && vs.Minor == 3)
                    OsName = "Windows 8.1";

                else if (vs.Major == 6 && vs.Minor == 2)
                    OsName = "Windows 8";

                else if (vs.Major == 6 && vs.Minor == 1)
                    OsName = "Windows 7";

                else if (vs.Major == 6 && vs.Minor == 0)
                    OsName = "Windows Vista";

                else if (vs.Major == 5 && vs.Minor == 2)
                    OsName = "Windows XP 64bit";

                else if (vs.Major == 5 && vs.Minor == 1)
                    OsName = "Windows XP";
            }
            catch
            {
                // Versions not matched above leave OsName empty and also return "none".
                return "none";
            }
            if (OsName == "") return "none";
            else return OsName;
        }
        public string GetSerialNumber()
        {
            string sNumber = "";
            try
            {
                // Uses the default WMI scope instead of naming root\CIMV2 as the other queries do.
                using (ManagementObjectSearcher moSearch = new ManagementObjectSearcher(
               "SELECT * FROM Win32_BIOS"))

                using (ManagementObjectCollection moCollection = moSearch.Get())

                foreach (ManagementObject mo in moCollection)
                {
                    sNumber = mo["SerialNumber"].ToString();
                }
            }
            catch
            {
                // Appends the computer name to "none", so a machine named PC01 reports "nonePC01",
                // keeping the value different for each machine.
                return "none" + GetCompname();
            }
            if (sNumber == "") return "none" + GetCompname();
            else return sNumber;
        }
    }
}
