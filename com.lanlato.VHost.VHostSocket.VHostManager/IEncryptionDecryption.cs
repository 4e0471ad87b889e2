namespace com.lanlato.VHost.VHostSocket.VHostManager
{
    /// <summary>
    /// 加密解密接口
    /// </summary>
    public interface IEncryptionDecryption
    {
        /// <summary>
        /// 解密
        /// </summary>
         string decode(string msg);
        /// <summary>
        /// 加密
        /// </summary>
         string encode(string msg);
    }
}
