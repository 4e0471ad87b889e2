/*
 * Extends VirtualDir with the friendly name and application pool of a virtual directory entry;
 * both setters write the first property value and commit immediately.
 */
using System;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public class WebVirtualDir : VirtualDir 
    {
        public WebVirtualDir(System.DirectoryServices.DirectoryEntry de)
            : base(de)
        {
        }

        public string AppFriendlyName
        {
            get
            {
                // Convert.ToString yields an empty string for a null value, whereas the ToString
                // call in AppPoolId needs a value to be present.
                return Convert.ToString(m_vdirEntry.Properties["AppFriendlyName"][0]);
            }
            set 
            { 
                m_vdirEntry.Properties["AppFriendlyName"][0] = value;
                m_vdirEntry.CommitChanges();
            }
        }

        public string AppPoolId
        {
            get
            {
                return m_vdirEntry.Properties["AppPoolId"][0].ToString();
            }
            set
            {
                m_vdirEntry.Properties["AppPoolId"][0] = value;
                m_vdirEntry.CommitChanges();
            }
        }
    }
}
