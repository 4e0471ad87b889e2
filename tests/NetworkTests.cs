/*
 * Checks the server's IPv4 address handling against the machine's own adapters and against
 * NetworkAdapters.xml in the test's state folder. It covers listing, adding, resetting and
 * removing addresses on the adapter named by Server.NetConnectionID, the dated backup of that
 * list, and the parsing of addresses and card lists. HostState gives each test a fresh state
 * folder, so addresses written by one test are not seen by the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using com.lanlato.VHost.VHostSocket.ServerManager;
using Xunit;

namespace VHostSystem.Tests
{
    /// <summary>The server's IP addresses, through the network adapter stand-in.</summary>
    public class NetworkTests : HostState
    {
        /// <summary>
        /// The first non-loopback adapter with an IPv4 address. First throws
        /// InvalidOperationException when there is none, and because this runs as a field
        /// initializer, every test in the class then fails while being constructed.
        /// </summary>
        private readonly NetworkInterface m_adapter = NetworkInterface.GetAllNetworkInterfaces()
            .First(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && ipv4(n).Any());

        private static List<string> ipv4(NetworkInterface adapter)
        {
            // Keeps only InterNetwork unicast addresses, as strings, in the order the adapter
            // reports them.
            return adapter.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString()).ToList();
        }

        [Fact]
        public void the_address_list_holds_the_ipv4_addresses_of_the_adapters()
        {
            // The expected list joins the IPv4 addresses of every non-loopback adapter in
            // enumeration order. Assert.Equal compares in order, so the server must list them in
            // that same order.
            List<string> machine = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(ipv4).ToList();
            Assert.Equal(machine, Server.getIPAddressList());
        }

        [Fact]
        public void addresses_are_added_reset_and_removed_on_the_named_adapter()
        {
            Server.NetConnectionID = m_adapter.Name;
            List<string> before = Server.getIPAddressList();
            Server.addIP("198.51.100.7", "255.255.255.0");
            Server.addIP("198.51.100.7", "255.255.0.0");
            Assert.Equal(before.Concat(new[] { "198.51.100.7" }), Server.getIPAddressList());
            Assert.Contains("subnet=\"255.255.255.0\"", File.ReadAllText(Path.Combine(StateDir, "NetworkAdapters.xml")));

            Server.resetIP("198.51.100.8", "198.51.100.7", "255.255.255.0");
            Assert.Equal(before.Concat(new[] { "198.51.100.8" }), Server.getIPAddressList());
            // Removing an address the adapter does not hold is expected to pass without error;
            // only the second call shrinks the list.
            Server.removeIP("198.51.100.9");
            Server.removeIP("198.51.100.8");
            Assert.Equal(before, Server.getIPAddressList());
            // A mask octet of 256 is refused with the EnableStatic error text, and the list is
            // left as it was.
            Exception refused = Assert.Throws<Exception>(() => Server.addIP("198.51.100.9", "255.255.255.256"));
            Assert.Contains("EnableStatic failed: 66", refused.Message);
            Assert.Equal(before, Server.getIPAddressList());

            File.WriteAllText(Path.Combine(StateDir, "NetworkAdapters.xml"), "<adapters>"
                + "<adapter NetConnectionID=\"lan\" MACAddress=\"02:00:00:00:00:01\" IPEnabled=\"true\"><address ip=\"192.0.2.10\" subnet=\"255.255.255.0\" /></adapter>"
                + "<adapter NetConnectionID=\"wan\" MACAddress=\"02:00:00:00:00:02\" IPEnabled=\"true\"><address ip=\"203.0.113.10\" subnet=\"255.255.255.0\" /></adapter></adapters>");
            Server.NetConnectionID = "lan";
            Server.addIP("192.0.2.11", "255.255.255.0");
            Assert.Equal(new List<string> { "192.0.2.10", "192.0.2.11", "203.0.113.10" }, Server.getIPAddressList());
        }

        [Fact]
        public void the_backup_writes_one_block_a_day()
        {
            Server.NetConnectionID = m_adapter.Name;
            string file = Path.Combine(StateDir, "ipbackup.txt");
            // The first backup writes a header naming the adapter, one line per address numbered
            // from 1====>, and a closing line that starts with =====.
            Assert.True(IPManager.BackUpIpAddressList(file, 1));
            string[] lines = File.ReadAllLines(file);
            Assert.Contains("backup network card:" + m_adapter.Name + "   backupTime:", lines[0]);
            Assert.StartsWith("1====>" + Server.getIPAddressList()[0] + ":", lines[1]);
            Assert.StartsWith("=====", lines.Last());

            // A second backup on the same day returns false and leaves every line of the file
            // unchanged.
            Assert.False(IPManager.BackUpIpAddressList(file, 1));
            Assert.Equal(lines, File.ReadAllLines(file));
        }

        [Fact]
        public void addresses_are_checked_and_matched_to_their_card()
        {
            Assert.True(Server.IsIP("192.0.2.1"));
            // An octet above 255 is rejected.
            Assert.False(Server.IsIP("256.0.2.1"));

            string cards = "eth0:192.0.2.*;203.0.113.5;|eth1:198.51.100.7;";
            Assert.Equal("eth0", Server.GetNicCardID("192.0.2.44", cards));
            Assert.Equal("eth0", Server.GetNicCardID("203.0.113.5", cards));
            Assert.Equal("eth1", Server.GetNicCardID("198.51.100.7", cards));
            Assert.Equal("eth2", Server.GetNicCardID("10.0.0.1", "eth2:10.0.0.9;"));
            Exception e = Assert.Throws<Exception>(() => Server.GetNicCardID("10.0.0.1", "eth2"));
            Assert.Equal("Failure to Ethernet Card !", e.Message);
        }
    }
}
