using System;
using System.Text;

namespace com.lanlato.VHost.VHostSocket.VHostManager
{
    /// <summary>
    /// base64加密解密
    /// </summary>
    public class EncryptionDecryption : IBindesh
    {
        #region IBindesh 成员

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string decode(string msg)
        {
            // Invalid base64 throws FormatException here, outside the try, so the fallback does
            // not apply to it.
            byte[] b = Convert.FromBase64String(msg);
            try
            {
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
