using System;
using System.Text;
using System.Configuration;
using System.DirectoryServices;
using System.Security.Cryptography;
namespace com.lanlato.VHost.VHostSocket.VHostManager
{
    /// <summary>
    /// 管理IIS
    /// </summary>
    public class WebSitesManager
    {   
        /// <summary>
        /// base64解密
        /// </summary>
        private string Base64_Decode(string encystr)
        {
            byte[] b = Convert.FromBase64String(encystr);
            return System.Text.Encoding.UTF8.GetString(b);
        }

        /// <summary>
        ///获取网站列表
        /// </summary>
        public XMLResponse getwebseites(XMLRequest xmlrequest)
        {
            // The site list is read before the password check on every call.
            string Password = xmlrequest.getCommandElement("PassWord").Trim();
            string response=WebSites.GetIIS();

            // On a correct password (the setting PassWord, else the built-in one) the list goes in
            // the msg field with code 2000, even when the list is empty. Any other password gets
            // 50000, whatever the list holds.
            if (Password.Equals(ConfigurationManager.AppSettings["PassWord"] ?? "<password>"))
            {
                return new XMLResponse(2000, response);
            }
            else
            {
                return new XMLResponse(50000, "PassWord is Error!");

            }
        }

        /// <summary>
        /// 加密(UTF8)
        /// </summary>
        /// <param name="InputStr">加密字符</param>
        /// <returns>加过字符</returns>
        public string MD5_Encode(string InputStr)
        {

            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(InputStr);

            byte[] output = new MD5CryptoServiceProvider().ComputeHash(buffer);

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < output.Length; i++)
            {
                sb.Append(output[i].ToString("x2"));
            }

            return sb.ToString();
 
        }
    }
}
