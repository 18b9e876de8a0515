using System;
using System.Linq;
using System.Net;
using DotRas;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Diagnostics;
using QualeRo;
using Microsoft.Win32;
using System.Security.Principal;
using System.Reflection;

namespace CalreLio
{
    public class vpnFunctions
    {
        public void disableNetworkWindow()
        {
            // suppress the window that comes up when I connect to a network
            try
            {
                // CreateSubKey opens the key if it already exists. It writes only under HKCU, so
                // no elevation is needed.
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Network\NwCategoryWizard");
                key.SetValue("Show", 0, RegistryValueKind.DWord);
                key.Close();
            }
            catch (Exception exc)
            {
                logging.UpdateLogError(exc.ToString());
            }
        }

        /// <summary>
        /// Creates a fresh L2TP/IPsec entry in the user phone book and dials it. Returns false on
        /// any failure, and the error is logged.
        /// </summary>
        public bool connectVpn(GVariables gv) // from vpnFunctions
        {
            try
            {
                // suppress the network location window
                disableNetworkWindow();

                string pbk = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);

                using (RasPhoneBook phoneBook = new RasPhoneBook())
                {
                    phoneBook.Open(pbk);

                    // Any stale entry with the same name is removed first, so each connect
                    // rebuilds the entry from the current settings.
                    if (RasEntry.Exists(gv.vpn_name, pbk))
                    {
                        phoneBook.Entries.Remove(gv.vpn_name);
                    }

                    // First() throws when no VPN-type RAS device exists; the catch then logs it
                    // and the method returns false without dialing.
                    RasDevice device = RasDevice.GetDevices().Where(o => o.DeviceType == RasDeviceType.Vpn).First();
                    RasEntry entry = RasEntry.CreateVpnEntry(gv.vpn_name, gv.vpn_host, RasVpnStrategy.L2tpOnly, device);

                    //ipsec
                    entry.Options.UsePreSharedKey = true;
                    // Without this, all traffic would route through the tunnel; only the VPN
                    // subnet goes through it.
                    entry.Options.RemoteDefaultGateway = false;  // disable default route

                    phoneBook.Entries.Add(entry);
                    // The pre-shared key can only be stored once the entry belongs to an open
                    // phone book, so this has to come after Add.
                    entry.UpdateCredentials(RasPreSharedKey.Client, gv.vpn_presharedkey);

                    using (RasDialer dialer = new RasDialer())
                    {
                        dialer.EntryName = gv.vpn_name;
                        dialer.PhoneBookPath = pbk;
                        dialer.Credentials = new NetworkCredential(gv.vpn_username, gv.vpn_password);
                        // Dial is synchronous, so reaching the return means the connection attempt
                        // has finished. Disposing the dialer afterwards does not hang up the
                        // connection.
                        dialer.Dial();
                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                logging.UpdateLogError(exc.ToString());
                return false;
            }
        }

        /// <summary>
        /// Hangs up the active connection for the entry name if there is one, then deletes the
        /// phone book entry. It is safe to call when nothing is connected.
        /// </summary>
        public bool disconnectVpn(GVariables gv)
        {
            try
            {
                string pbk = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);

                using (RasPhoneBook phoneBook = new RasPhoneBook())
                {
                    phoneBook.Open(pbk);

                    RasConnection conn = RasConnection.GetActiveConnections().Where(o => o.EntryName == gv.vpn_name).FirstOrDefault();

                    if (conn != null)
                    {
                        conn.HangUp();
                    }

                    if (RasEntry.Exists(gv.vpn_name, pbk))
                    {
                        phoneBook.Entries.Remove(gv.vpn_name);
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                logging.UpdateLogError(exc.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reports true only when an active RAS connection has this entry name. Errors are logged
        /// only in debug mode, because this may be called repeatedly.
        /// </summary>
        public bool checkVpn(GVariables gv)
        {
            bool status = false;
            
            try
            {
                string pbk = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);
                using (RasPhoneBook phoneBook = new RasPhoneBook())
                {
                    phoneBook.Open(pbk);
                    RasConnection conn = RasConnection.GetActiveConnections().Where(o => o.EntryName == gv.vpn_name).FirstOrDefault();
                    if (conn != null)
                    {
                        status = true;
                    }
                }
                return status;
            }
            catch (Exception exc)
            {
                if (gv.debugMode)
                {
                    logging.UpdateLogError("checkV - " + exc.ToString());
                }
                return false;
            }            
        }

        /// <summary>
        /// Matches the adapter by its Description against the VPN entry name. If several IPv4
        /// addresses match, the last one wins; if nothing matches, the result is empty.
        /// </summary>
        public string getVpnIp(GVariables gv)
        {
            string localIP = "";

            try
            {
                NetworkInterface[] netInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface ni in netInterfaces)
                {
                    IPInterfaceProperties ip = ni.GetIPProperties();
                    foreach (UnicastIPAddressInformation ip2 in ip.UnicastAddresses)
                    {
                        if ((ni.OperationalStatus == OperationalStatus.Up) && (ip2.Address.AddressFamily == AddressFamily.InterNetwork))
                        {
                            if (ni.Description.ToString().Equals(gv.vpn_name))
                            {
                                localIP = ip2.Address.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                localIP = "";
                logging.UpdateLogError(exc.ToString());
            }

            return localIP;
        }

        public void openTunnel(GVariables gv)
        {
            try
            {
                string listenport = gv.externalIp;
                string connectport = gv.DataSourcePort;
                string connectaddress = gv.DataSourceNoInstance;

                string args = string.Format("interface portproxy add v4tov4 listenport={0} connectport={1} connectaddress={2}", listenport, connectport, connectaddress);
                runNetsh(args);
            }
            catch (Exception exc)
            {
                logging.UpdateLogError(exc.ToString());
            }
        }

        public void closeTunnel(GVariables gv)
        {
            try
            {
                string listenport = gv.externalIp;
                string args = string.Format("interface portproxy delete v4tov4 listenport={0}", listenport);
                runNetsh(args);
            }
            catch (Exception exc)
            {
                logging.UpdateLogError(exc.ToString());
            }            
        }

        private void runNetsh(string arguments)
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "netsh";
                    process.StartInfo.Arguments = arguments;
                    // The "runas" verb only takes effect when UseShellExecute is true, which is
                    // the default on .NET Framework. The process is started without waiting for it
                    // to exit, so netsh errors are not seen here.
                    process.StartInfo.Verb = "runas";
                    process.Start();
                }
            }
            catch (Exception exc)
            {
                logging.UpdateLogError(exc.ToString());
            }
        }

        /// <summary>
        /// Picks the suffix of the embedded DotRas build. Any major or minor version not listed
        /// falls back to the XP build.
        /// </summary>
        private string GetOSVersion()
        {
            var majorVersion = Environment.OSVersion.Version.Major;
            switch (majorVersion)
            {
                case 5:
                    // WIN XP, Windows Server 2003
                    return "-WINXP";
                case 6:
                    switch (Environment.OSVersion.Version.Minor)
                    {
                        case 0:
                            // Vista, Server 2008
                            return "-WIN2K8";
                        case 1:
                            // Win 7
                            return "-WIN7";
                        case 2:
                            // Win 8
                            return "-WIN8";
                        default:
                            // WIN XP, Windows Server 2003
                            return "-WINXP";
                    }
                default:
                    // WIN XP, Windows Server 2003
                    return "-WINXP";
            }
        }

        public void setDotRas()
        {
            try
            {
                // Every assembly that fails to load goes through this handler, and it is never
                // removed. It has to be registered before any DotRas type is touched, or loading
                // fails first.
                AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                {
                    var osVersion = GetOSVersion();
                    // For example, "DotRas" on Windows 7 gives "CalreLio.DotRas-WIN7.dll".
                    var resourceName = "CalreLio." + new AssemblyName(args.Name).Name + osVersion + ".dll";

                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    {
                        // If no resource has that name, stream is null and the handler throws.
                        byte[] assemblyData = new byte[stream.Length];
                        stream.Read(assemblyData, 0, assemblyData.Length);
                        return Assembly.Load(assemblyData);
                    }
                };
            }
            catch (Exception exc)
            {
                logging.UpdateLogError("setDotRas - " + exc.ToString());
            }
        }
    }
}
