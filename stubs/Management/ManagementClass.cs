// Stand-in for System.Management as this program uses it: WMI's classes Win32_NetworkAdapter and
// Win32_NetworkAdapterConfiguration (Mono's own System.Management is not implemented). The adapters
// are this machine's interfaces other than loopback, read the first time from
// System.Net.NetworkInformation and then kept in NetworkAdapters.xml (see StateFile.cs):
// EnableStatic replaces an adapter's address and mask lists there and never changes the machine's
// real network.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementClass : ManagementObject, IDisposable
    {
        private const string FileName = "NetworkAdapters.xml";
        private readonly string m_path;

        public ManagementClass(string path)
        {
            m_path = path;
        }

        /// <summary>One instance of the class for each adapter, in the order the machine gives them.</summary>
        public ManagementObjectCollection GetInstances()
        {
            bool configuration = m_path.Equals("Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase);
            if (!configuration && !m_path.Equals("Win32_NetworkAdapter", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid class " + m_path);
            List<ManagementObject> instances = new List<ManagementObject>();
            foreach (XElement adapter in StateFile.Load(FileName, seed).Root.Elements("adapter"))
            {
                ManagementObject instance = new ManagementObject();
                instance["MACAddress"] = (string)adapter.Attribute("MACAddress");
                if (configuration)
                {
                    bool enabled = (bool)adapter.Attribute("IPEnabled");
                    instance["IPEnabled"] = enabled;
                    instance["IPAddress"] = enabled ? adapter.Elements("address").Select(a => (string)a.Attribute("ip")).ToArray() : null;
                    instance["IPSubnet"] = enabled ? adapter.Elements("address").Select(a => (string)a.Attribute("subnet")).ToArray() : null;
                    instance.m_enableStatic = (addresses, subnets) => StateFile.Update(FileName, seed, document =>
                    {
                        XElement stored = document.Root.Elements("adapter").First(a => (string)a.Attribute("MACAddress") == (string)instance["MACAddress"]);
                        stored.Elements("address").Remove();
                        for (int i = 0; i < addresses.Length; i++)
                            stored.Add(new XElement("address", new XAttribute("ip", addresses[i]), new XAttribute("subnet", subnets[i])));
                    });
                }
                else
                {
                    instance["NetConnectionID"] = (string)adapter.Attribute("NetConnectionID");
                }
                instances.Add(instance);
            }
            return new ManagementObjectCollection(instances);
        }

        /// <summary>
        /// An empty body here, where the library's Dispose releases the WMI object behind the
        /// class.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>This machine's interfaces other than loopback: IPv4 addresses with their masks, IPv6 ones with their prefix lengths.</summary>
        private static XDocument seed()
        {
            Dictionary<string, string> prefixes = ipv6Prefixes();
            XElement adapters = new XElement("adapters");
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                XElement adapter = new XElement("adapter", new XAttribute("NetConnectionID", nic.Name),
                    new XAttribute("MACAddress", string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")))));
                foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    string address = new IPAddress(unicast.Address.GetAddressBytes()).ToString();
                    string subnet;
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                        subnet = unicast.IPv4Mask.ToString();
                    else if (!prefixes.TryGetValue(address, out subnet))
                        subnet = "64";
                    adapter.Add(new XElement("address", new XAttribute("ip", address), new XAttribute("subnet", subnet)));
                }
                adapter.Add(new XAttribute("IPEnabled", adapter.Elements("address").Any()));
                adapters.Add(adapter);
            }
            return new XDocument(adapters);
        }

        /// <summary>The prefix length of each IPv6 address, from Linux's /proc/net/if_inet6 (Mono does not give it).</summary>
        private static Dictionary<string, string> ipv6Prefixes()
        {
            Dictionary<string, string> prefixes = new Dictionary<string, string>();
            if (!File.Exists("/proc/net/if_inet6"))
                return prefixes;
            foreach (string[] fields in File.ReadAllLines("/proc/net/if_inet6").Select(l => l.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
            {
                byte[] bytes = Enumerable.Range(0, 16).Select(i => Convert.ToByte(fields[0].Substring(i * 2, 2), 16)).ToArray();
                prefixes[new IPAddress(bytes).ToString()] = Convert.ToInt32(fields[2], 16).ToString();
            }
            return prefixes;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            m_instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return m_instances.GetEnumerator();
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal Action<string[], string[]> m_enableStatic;

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            if (methodName != "EnableStatic" || m_enableStatic == null)
                throw new ManagementException("Invalid method " + methodName);
            // The parameters object starts with no properties, where WMI's lists each of the
            // method's input parameters as null. Reading one before it is set throws
            // KeyNotFoundException here.
            return new ManagementBaseObject();
        }

        /// <summary>
        /// EnableStatic sets the adapter's addresses and masks to the two lists it is given; an IPv4
        /// address whose mask is not an IPv4 address changes nothing and returns 66, invalid
        /// subnet mask.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            GetMethodParameters(methodName);
            string[] addresses = (string[])inParameters["IPAddress"], subnets = (string[])inParameters["SubnetMask"];
            IPAddress parsed;
            // An address that does not parse as an IP address passes this check and is stored,
            // where WMI's EnableStatic returns an error code for an invalid address.
            bool valid = Enumerable.Range(0, addresses.Length).All(i => !IPAddress.TryParse(addresses[i], out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork
                || (IPAddress.TryParse(subnets[i], out parsed) && parsed.AddressFamily == AddressFamily.InterNetwork));
            if (valid)
                m_enableStatic(addresses, subnets);
            ManagementBaseObject result = new ManagementBaseObject();
            result["ReturnValue"] = valid ? 0u : 66u;
            return result;
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // An unknown property name throws KeyNotFoundException here, where the library throws
            // ManagementException.
            get { return m_values[propertyName]; }
            set { m_values[propertyName] = value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject m_owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            m_owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(m_owner[propertyName]); }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
