// Stand-in for DotRas, the wrapper of Windows dial-up networking (RAS), a device service that
// can't be had here. It keeps each phone book's entries and the dialled connections in this
// process, so that connecting, checking and hanging up see each other's work. No network link is
// made.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DotRas
{
    public enum RasPhoneBookType { User, AllUsers }
    public enum RasDeviceType { Modem, Isdn, Vpn }
    public enum RasVpnStrategy { Default, PptpOnly, PptpFirst, L2tpOnly, L2tpFirst }
    public enum RasPreSharedKey { Client, Server }

    public class RasPhoneBook : IDisposable
    {
        private static readonly Dictionary<string, RasEntryCollection> books = new Dictionary<string, RasEntryCollection>();

        public RasEntryCollection Entries { get; private set; }

        public static string GetPhoneBookPath(RasPhoneBookType type)
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Network", "Connections", "Pbk", type == RasPhoneBookType.User ? "rasphone.pbk" : "all.pbk");
        }

        internal static RasEntryCollection book(string path)
        {
            lock (books)
            {
                if (!books.ContainsKey(path)) { books[path] = new RasEntryCollection(); }
                return books[path];
            }
        }

        public void Open(string path) { Entries = book(path); }
        public void Dispose() { }
    }

    public class RasEntryCollection : List<RasEntry>
    {
        public bool Remove(string name) { lock (this) { return RemoveAll(e => e.Name == name) > 0; } }
        public new void Add(RasEntry entry) { lock (this) { Remove(entry.Name); base.Add(entry); } }
    }

    public class RasEntryOptions
    {
        public bool UsePreSharedKey { get; set; }
        public bool RemoteDefaultGateway { get; set; } = true;
    }

    public class RasEntry
    {
        public string Name { get; private set; }
        public string PhoneNumber { get; private set; }
        public RasVpnStrategy VpnStrategy { get; private set; }
        public RasDevice Device { get; private set; }
        public RasEntryOptions Options { get; } = new RasEntryOptions();
        internal string pre_shared_key;

        public static bool Exists(string name, string phone_book_path)
        {
            return RasPhoneBook.book(phone_book_path).Any(e => e.Name == name);
        }

        public static RasEntry CreateVpnEntry(string name, string server, RasVpnStrategy strategy, RasDevice device)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(server) || device == null) { throw new ArgumentException("A VPN entry needs a name, a server and a device."); }
            return new RasEntry { Name = name, PhoneNumber = server, VpnStrategy = strategy, Device = device };
        }

        public void UpdateCredentials(RasPreSharedKey key, string value) { pre_shared_key = value; }
    }

    public class RasDevice
    {
        public string Name { get; private set; }
        public RasDeviceType DeviceType { get; private set; }

        public static IList<RasDevice> GetDevices()
        {
            return new List<RasDevice> { new RasDevice { Name = "WAN Miniport (L2TP)", DeviceType = RasDeviceType.Vpn } };
        }
    }

    public class RasDialer : IDisposable
    {
        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }

        /// <summary>Connects the phone book's entry; an entry that is not there cannot be dialled.</summary>
        public RasHandle Dial()
        {
            RasEntry entry = RasPhoneBook.book(PhoneBookPath).FirstOrDefault(e => e.Name == EntryName);
            if (entry == null) { throw new InvalidOperationException("The entry " + EntryName + " is not in the phone book."); }
            RasConnection conn = new RasConnection { EntryName = EntryName, Handle = new RasHandle() };
            lock (RasConnection.active) { RasConnection.active.Add(conn); }
            return conn.Handle;
        }

        public void Dispose() { }
    }

    public class RasHandle { }

    public class RasConnection
    {
        internal static readonly List<RasConnection> active = new List<RasConnection>();

        public string EntryName { get; internal set; }
        public RasHandle Handle { get; internal set; }

        public static IEnumerable<RasConnection> GetActiveConnections()
        {
            lock (active) { return active.ToList(); }
        }

        public void HangUp() { lock (active) { active.Remove(this); } }
    }
}
