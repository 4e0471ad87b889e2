using System;
using System.Text;

namespace com.lanlato.VHost.VHostSocket.VHostManager
{
    /// <summary>
    /// base64加密解密
    /// </summary>
    public class EncryptionDecryption : IEncryptionDecryption
    {
        #region IEncryptionDecryption 成员

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string decode(string msg)
        {
            // Text that is not base64 is given back as it is.
            try
            {
                byte[] b = Convert.FromBase64String(msg);
                return System.Text.Encoding.GetEncoding("utf-8").GetString(b);
            }
            catch
            {
                return msg;
            }
        }
        /// <summary>
        /// 加密
        /// </summary>
        public string encode(string msg)
        {
            byte[] b = System.Text.Encoding.GetEncoding("utf-8").GetBytes(msg);
            try
            {
                // On failure the input is returned unchanged, so callers cannot tell encoded text
                // from a fallback.
                return Convert.ToBase64String(b);
            }
            catch
            {
                return msg;
            }
        }

        #endregion
    }
}
