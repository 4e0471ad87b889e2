using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace com.lanlato.VHost.VHostSocket.VHostManager
{
    /// <summary>
    /// 获取服务器所安装的IIS
    /// </summary>
    public class WebSites
    {
        /// <summary>
        /// 获取IIS
        /// </summary>
        public static string GetIIS()
        {
            List<string> result= getIISList();
            string getresult="";
            // Each entry is followed by a semicolon, so ["a.com", "*.*.*.*"] gives
            // "a.com;*.*.*.*;" and an empty list gives an empty string.
            for (int i = 0; i < result.Count; i++)
            {
                 getresult=getresult+ result[i]+";";
            }
            return getresult;
        }
        /// <summary>
        /// 获取IIS列表
        /// </summary>
        public static List<string> getIISList()
        {
            List<string> webDirList = new List<string>();
            string ip = "";
            DirectoryEntry site = new DirectoryEntry("IIS://localhost/W3SVC");
            foreach (DirectoryEntry child in site.Children)
            {
                // The && stops before ServerState is read when ServerComment has no value, so such
                // children are passed over without touching that property.
                if (child.Properties["ServerComment"].Count != 0 && !child.Properties["ServerState"][0].ToString().Equals("4"))//跳过停止的站点
                {
                     // A site with one binding takes the else branch, which reads binding 0
                     // directly; a site with none adds nothing.
                     int num = child.Properties["ServerBindings"].Count;//绑定个数
                     if (num > 1)
                     {
                         for (int i = 0; i < num; i++)
                         {
                             string ipStr = child.Properties["ServerBindings"][i].ToString();
                             // A binding reads IP:port:host, so ":80:shop" gives shop, while
                             // ":80:" gives an empty string that is reported as *.*.*.*.
                             ip = ipStr.Split(':')[2];

                             if (!string.IsNullOrEmpty(ip))
                             {
                                 webDirList.Add(ip);//获取主机头
                             }
                             else
                             {
                                 webDirList.Add("*.*.*.*");//主机头为空
                             }
                         }
                     }
                     else if (num == 1)
                     {
                         string ipStr = child.Properties["ServerBindings"][0].ToString();
                         ip = ipStr.Split(':')[2];

                         if (!string.IsNullOrEmpty(ip))
                         {
                             webDirList.Add(ip);//获取主机头
                         }
                         else
                         {
                             webDirList.Add("*.*.*.*");//主机头为空
                         }
                     }
                }
                // Each child is closed whether or not its bindings were read, and the root is
                // closed after the loop.
                child.Close();
            }
            site.Close();
            return webDirList;
        }
    }
    
}
