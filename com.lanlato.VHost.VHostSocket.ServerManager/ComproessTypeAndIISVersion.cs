using System.DirectoryServices;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    /// <summary>
    /// compression type
    /// </summary>
    public enum ComproessType
    {
        /// <summary>
        /// compression
        /// </summary>
        Comproess,
        /// <summary>
        /// do not compression
        /// </summary>
        UnComproess
    }

    /// <summary>
    /// IIS version type
    /// </summary>
    public enum IISVersion { IIS6, IIS7 }
}
