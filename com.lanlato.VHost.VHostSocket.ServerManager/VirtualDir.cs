/*
 * Wraps one virtual directory's DirectoryEntry, exposing its name and Path; setting Path commits
 * at once, and disposal closes and drops the entry.
 */
using System;
using System.DirectoryServices;
using Microsoft.Web.Administration;
using System.IO;
using System.Net.Sockets;
namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public class VirtualDir : IDisposable
    {
        protected DirectoryEntry m_vdirEntry;
        public VirtualDir(DirectoryEntry de)
        {
            m_vdirEntry = de;
        }
        /// <summary>
        /// Explicit interface member, so callers must cast to IDisposable or use a using block.
        /// </summary>
        void IDisposable.Dispose()
        {
            m_vdirEntry.Close();
            m_vdirEntry = null;
        }
        public string Name
        {
            get { return m_vdirEntry.Name; }
        }
        public string Path
        {
            get { return Convert.ToString(m_vdirEntry.Properties["Path"][0]); }
            set { m_vdirEntry.Properties["Path"][0] = value; m_vdirEntry.CommitChanges(); }
        }
    }
}
