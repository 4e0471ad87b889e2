/*
 * Extends VirtualDir with an AccessFlags property, read as an int from the entry's first
 * AccessFlags value; setting it writes the value and commits immediately.
 */
using System;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public class FtpVirtualDir : VirtualDir
    {
        public FtpVirtualDir(System.DirectoryServices.DirectoryEntry de)
            : base(de)
        {
        }

        public int AccessFlags
        {
            get
            {
                return Convert.ToInt32(m_vdirEntry.Properties["AccessFlags"][0]);
            }
            set { m_vdirEntry.Properties["AccessFlags"][0] = value; m_vdirEntry.CommitChanges(); }
        }
    }
}
