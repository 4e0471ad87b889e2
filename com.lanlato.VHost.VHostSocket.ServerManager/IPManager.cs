/*
 * Reads and rewrites the IPv4 addresses bound to one network adapter through WMI, and can append a
 * snapshot of all adapters' addresses to a text file. The static _NetConnectionID names the
 * adapter; when it is null or empty, GetMacAddress falls back to the first adapter that has a
 * connection name. addIP, removeIP and resetIP each load that adapter's address-to-mask
 * dictionary, edit it in memory, and hand the whole dictionary to setIPAddressList, which finds
 * the adapter's configuration by MAC address and replaces its list with EnableStatic. Lookups
 * without an adapter name read every IP-enabled configuration instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Management;
using System.IO;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public class IPManager
    {
        /// <summary>
        /// Adapter connection name shared by all calls; null or empty means the first named adapter
        /// found by getNetConnectionID.
        /// </summary>
        static private string _NetConnectionID = null;

       /// <summary>
       /// Serializes BackUpIpAddressList calls so concurrent backups don't interleave their lines
       /// in the file.
       /// </summary>
       static private Object LogLock = new Object();

        /// <summary>
        /// 备份服务器IP资料到文件中
        /// </summary>
        /// <param name="filename">文件路径</param>
        static public bool BackUpIpAddressList(string filename, int timeout)
        {
            // Returns true only after writing a snapshot; false when the file is already current
            // or no address was found. The header line shows _NetConnectionID, while the listed
            // pairs come from every IP-enabled adapter.
            lock (LogLock)
            {

                FileInfo file = null;
                Dictionary<string, string> ipd = null;
                int i;
                StreamWriter sw = null;
                file = new FileInfo(filename);


                //如果备份文件的最后写入日期和现在日期不相同则备份

                if (System.DateTime.Now.Subtract(file.LastWriteTime).TotalDays > timeout || file.LastWriteTime.Date!=System.DateTime.Now.Date)
                {
                    ipd = IPManager.getIPAddrSubnetList();
                    if (ipd.Count > 0)
                    {
                        i = 1;
                        // Opens in append mode with the system default encoding, so each backup
                        // adds a block beneath the earlier ones.
                        sw = new StreamWriter(filename, true, Encoding.Default);
                        sw.WriteLine(string.Format("backup network card:{0}   backupTime:{1}", _NetConnectionID, DateTime.Now));

                        foreach (KeyValuePair<string, string> kv in ipd)
                        {
                            // Lines are numbered from 1, giving entries such as
                            // 1====>address:mask.
                            sw.WriteLine(string.Format("{0}====>{1}:{2}", i++, kv.Key, kv.Value));
                        }
                        sw.WriteLine("=============================================================================");

                        sw.Close();
                        return true;

                    }
                }




            }

             return false;
          
               

           
        }
        
        #region Public 方法
        /// <summary>
        /// 获取所有的IP
        /// </summary>
        /// <returns></returns>
        static public List<string> getIPAddressList()
        {
            // Covers every IP-enabled adapter, not only the selected one; the IsIP filter drops
            // IPv6 entries because the pattern accepts only dotted IPv4.
            Dictionary<string, string> ipSubnetList = IPManager.getIPAddrSubnetList();
            List<string> ips = new List<string>();
            foreach (KeyValuePair<string, string> kp in ipSubnetList)
            {
                if (IPManager.IsIP(kp.Key))
                {
                    ips.Add(kp.Key);
                }

            }
            return ips;

        }
        /// <summary>
        /// 正则表达式验证IP是否合法
        /// </summary>
        /// <param name="IP"></param>
        /// <returns></returns>
        static public bool IsIP(string IP)
        {
            // Each octet must be 0 to 255 with no leading zero: 256 fails because 25[0-5] stops at
            // 255, and 01 fails because a two-digit octet must start with 1 to 9. A null argument
            // makes Match throw ArgumentNullException.
            System.Text.RegularExpressions.Regex regexIP = new System.Text.RegularExpressions.Regex(@"^((25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9][0-9]|[0-9])\.){3}(25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9][0-9]|[0-9])$");
            return regexIP.Match(IP).Success;
        }


        /// <summary>
        /// 添加一个IP 
        /// </summary>
        /// <param name="IPAddress"></param>
        static public void addIP(string IPAddress, string SubnetMask)
        {
            // Reads only the selected adapter's list; an address already present keeps its
            // existing mask and nothing is written.
            Dictionary<string, string> ipSubnetList = IPManager.getIPAddrSubnetList(_NetConnectionID);
            if (!ipSubnetList.ContainsKey(IPAddress))
            {
                ipSubnetList.Add(IPAddress, SubnetMask);
                IPManager.setIPAddressList(ipSubnetList);
            }
        }

        static public void removeIP(string IPAddress)
        {
            // Nothing is written when the address is absent; removing the last address passes
            // empty arrays to EnableStatic.
            Dictionary<string, string> ipSubnetList = IPManager.getIPAddrSubnetList(_NetConnectionID);
            if (ipSubnetList.ContainsKey(IPAddress))
            {
                ipSubnetList.Remove(IPAddress);
                IPManager.setIPAddressList(ipSubnetList);
            }
        }

        static public void resetIP(string NewIP,string OldIP, string SubnetMask)
        {
            // Add runs before remove, so an existing NewIP keeps its old mask, and when NewIP
            // equals OldIP the entry ends up removed. The list is written even when neither step
            // changed it.
            Dictionary<string, string> ipSubnetList = IPManager.getIPAddrSubnetList(_NetConnectionID);
            //要重置成的IP不存在，添加
            if (!ipSubnetList.ContainsKey(NewIP))
            {
                ipSubnetList.Add(NewIP, SubnetMask);
            }

            //如果被修改的IP存在，删除
            if (ipSubnetList.ContainsKey(OldIP))
            {
                ipSubnetList.Remove(OldIP);
            }

            IPManager.setIPAddressList(ipSubnetList);
        }

        
        /// <summary>
        /// 添加IP地址
        /// </summary>
        /// <param name="newIP"></param>
        /// <param name="SubnetMask"></param>
        /// <param name="NetConnectionID"></param>
        private static void addIPAddress(string newIP, string SubnetMask,string NetConnectionID)
        {
          // Adds a single address with netsh instead of replacing the list through WMI. An invalid
          // address or mask returns without doing anything; any failure is rethrown as a plain
          // Exception carrying only the message.
          try
            {

                if (string.IsNullOrEmpty(NetConnectionID))
                {
                     NetConnectionID = getNetConnectionID();
                }
                if (string.IsNullOrEmpty(newIP) || !IsIP(newIP) || string.IsNullOrEmpty(SubnetMask) || !IsIP(SubnetMask))
                {
                    return;
                }
                // Quotes are stripped so the name can't close the quoted argument, and % is
                // doubled because the line runs from a batch file, where a single % starts a
                // variable reference.
                NetConnectionID = (NetConnectionID ?? "").Replace("\"", "").Replace("%", "%%");
                string cmd=string.Format("netsh interface ipv4 add address \"{0}\" {1} "+SubnetMask, NetConnectionID, newIP);
                // The batch file is overwritten on each call; Process.Start finds it by bare name
                // in the same current directory and returns without waiting, so the address may
                // not exist yet when this method returns.
                string path = Path.Combine(System.Environment.CurrentDirectory, "addip.bat");
               File.WriteAllLines(path, new string[] { cmd });
                System.Diagnostics.Process.Start("addip.bat");
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        
        }


        /// <summary>
        /// Setting this selects the adapter for addIP, removeIP, resetIP and setIPAddressList;
        /// clearing it restores the first-named-adapter fallback.
        /// </summary>
        public static string NetConnectionID
        {
            get { return _NetConnectionID; }
            set { _NetConnectionID = value; }
        }
      

        /// <summary>
        /// 设置IP地址列表
        /// </summary>
        /// <param name="ipList"></param>
        private static void setIPAddressList(Dictionary<string, string> IPAddrSubnetInfo)
        {
            // Replaces rather than merges: EnableStatic receives exactly the dictionary's
            // addresses and masks, so callers must pass the full list. Each IP-enabled
            // configuration whose MAC matches is updated.
            ManagementClass objMC = null;
            try
            {
                using (objMC = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                string macAddress = GetMacAddress(_NetConnectionID);
                foreach (ManagementObject objMO in objMC.GetInstances())
                {
                    if (Convert.ToString(objMO["MACAddress"]).Equals(macAddress))
                    {
                        if (!(bool)objMO["IPEnabled"])
                        {
                            continue;
                        }
                        ManagementBaseObject newIP = null;
                        ManagementBaseObject setIP = null;
                        newIP = objMO.GetMethodParameters("EnableStatic");

                        // Keys and Values of one dictionary enumerate in the same order, so index
                        // i of both arrays forms one address/mask pair.
                        string[] ipAddress=new string[IPAddrSubnetInfo.Count];
                        IPAddrSubnetInfo.Keys.CopyTo(ipAddress,0);
                        newIP["IPAddress"] =ipAddress;

                        string[] subnetMask=new string[IPAddrSubnetInfo.Count];
                        IPAddrSubnetInfo.Values.CopyTo(subnetMask, 0);
                        newIP["SubnetMask"] = subnetMask;
                        
                        setIP = objMO.InvokeMethod("EnableStatic", newIP, null);
                        // 0 is done and 1 is done after a restart; any other code is an error.
                        if (Convert.ToUInt32(setIP["ReturnValue"]) > 1)
                            throw new Exception("EnableStatic failed: " + setIP["ReturnValue"]);

                       

                        newIP = null;
                        setIP = null;

                    }
                }
                objMC = null;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Forwards to the netsh route, which adds one address instead of rewriting the whole list.
        /// </summary>
        private static void setIPAddressList(string newIP, string SubnetMask, string NetConnectionID)
        {
            addIPAddress(newIP, SubnetMask, NetConnectionID);   
        }










        #endregion
        #region 辅助方法

        /// <summary>
        /// Compares the connection name exactly and keeps the last matching adapter's MAC; returns
        /// an empty string when none matches. An empty name is first resolved through
        /// getNetConnectionID.
        /// </summary>
        private static string GetMacAddress(string NetConnectionID)
        {
            string macAddress = String.Empty;
            try
            {
                if (string.IsNullOrEmpty(NetConnectionID))
                {
                    NetConnectionID = getNetConnectionID();
                }
                ManagementObjectCollection mcArr = new ManagementClass("Win32_NetworkAdapter").GetInstances();
                foreach (ManagementObject mc in mcArr)
                {
                    if (Convert.ToString(mc.Properties["NetConnectionID"].Value).Equals(NetConnectionID))
                    {
                         macAddress = Convert.ToString(mc.Properties["MACAddress"].Value);

                    }

                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return macAddress;

        }

      
        /// <summary>
        /// 获取当前机器的默认的网卡ID
        /// </summary>
        /// <returns></returns>
        private static string getNetConnectionID()
        {
            try
            {
                string NetConnectionID = "";
                // Returns the first adapter, in WMI enumeration order, with a non-empty connection
                // name; a null name becomes an empty string through Convert.ToString and is
                // skipped. Returns empty when no adapter has a name.
                ManagementObjectCollection mcArr = new ManagementClass("Win32_NetworkAdapter").GetInstances();
                foreach (ManagementObject mc in mcArr)
                {


                    NetConnectionID = Convert.ToString(mc.Properties["NetConnectionID"].Value);

                    if (!string.IsNullOrEmpty(NetConnectionID))
                    {
                        return NetConnectionID;

                    }

                }

            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return "";

        }



       

        /// <summary>
        /// 获取服务器上的IP合法地址和所对应的子网掩码
        /// </summary>
        /// <returns></returns>
        private static Dictionary<string, string> getIPAddrSubnetList()
        {
            // Collects pairs from every IP-enabled configuration regardless of adapter; an address
            // listed twice makes Dictionary.Add throw ArgumentException.
            Dictionary<string, string> ipAddrSubnetList = new Dictionary<string, string>();

            // 取得网卡列表

            ManagementClass mc = null;
            using (mc = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {


            ManagementObjectCollection moc = mc.GetInstances();

            foreach (ManagementObject mo in moc)
            {
                if ((bool)mo["IPEnabled"] == true)
                {
                    // IPAddress and IPSubnet are parallel arrays, so index i pairs an address with
                    // its mask; IPv6 entries can appear here too.
                    string[] iparr = (string[])mo["IPAddress"];
                    string[] subnetarr = (string[])mo["IPSubnet"];
                    int arrlength = iparr.Length;
                    for (int i = 0; i < arrlength; ++i)
                    {
                        ipAddrSubnetList.Add(iparr[i], subnetarr[i]);
                    }
                }
            }
            }

            return ipAddrSubnetList;
        }



        /// <summary>
        /// 获取指定网卡IP地址和所对应的子网掩码
        /// </summary>
        /// <returns></returns>
        private static Dictionary<string, string> getIPAddrSubnetList(string NetConnectionID)
        {
            // Same pairing as the parameterless overload, but limited to configurations whose MAC
            // equals the chosen adapter's.
            Dictionary<string, string> ipAddrSubnetList = new Dictionary<string, string>();

            // 取得网卡列表

            ManagementClass mc = null;
            string macAddress = GetMacAddress(NetConnectionID);
            using (mc = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
            ManagementObjectCollection moc = mc.GetInstances();

            // The loop body runs once; the break ends it after a single pass over the
            // configurations.
            while (true)
            {



                //not include sub network card Ip
                foreach (ManagementObject mo in moc)
                {
                    if (Convert.ToString(mo["MACAddress"]).Equals(macAddress))
                    {
                        if ((bool)mo["IPEnabled"] == true)
                        {
                            string[] iparr = (string[])mo["IPAddress"];
                            string[] subnetarr = (string[])mo["IPSubnet"];
                            int arrlength = iparr.Length;
                            for (int i = 0; i < arrlength; ++i)
                            {
                                ipAddrSubnetList.Add(iparr[i], subnetarr[i]);
                            }
                        }
                    }
                }

                break;
            }
            }
            return ipAddrSubnetList;

        }
        #endregion
    }
}
