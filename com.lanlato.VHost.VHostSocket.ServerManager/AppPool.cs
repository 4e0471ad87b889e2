using System;
using System.DirectoryServices;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    /// <summary>
    /// IIS7 application pool running status
    /// </summary>
    public enum AppPoolState
    { 
        /// <summary>
        /// The values match the numbers stored in the AppPoolState metabase property, so the State
        /// getter can map them directly.
        /// </summary>
        Run=2,  //Running
        Stop=4, //Stop or recount 
        UnKnown=5
    }

    /// <summary>
    ///  IIS7 application pool identity mode
    /// </summary>
    public enum AppPoolIdentityType
    {
        /// <summary>
        /// The values match the integers stored in AppPoolIdentityType, and the Identity setter
        /// writes the enum value straight through.
        /// </summary>
        LocalSystem=0,
        LocalService=1,
        NetworkService=2,
        /// <summary>
        /// UnKnown is only a read-side fallback. Assigning it through Identity would write 3 into
        /// the metabase.
        /// </summary>
        UnKnown=3
    }

    /// <summary>
    /// Manager IIS7 application pool  
    /// </summary>
    public class AppPool:IDisposable
    {
        /// <summary>
        /// Establish the IIS7 standard application pool account object in system
        /// </summary>
        public static string Default="DefaultAppPool";

        /// <summary>
        /// Establish the .NET classic application pool 
        /// </summary>
        public static string Classic="Classic .NET AppPool";

        /// <summary>
        /// Every getter indexes [0] on a property, so the entry must be an application pool node
        /// that carries these properties.
        /// </summary>
        private DirectoryEntry m_appPoolEntry;
        
        /// <summary>
        /// Construction method
        /// </summary>
        /// <param name="ap">using the IIS7 Application Pool  DirectoryEntry Object</param>
        public AppPool(DirectoryEntry ap)
        {
            m_appPoolEntry = ap;
        }

        /// <summary>
        /// Get the application pool name
        /// </summary>
        public string Name
        {
           get{return m_appPoolEntry.Name;}
        }
        /// <summary>
        /// Interrupt the application pool executive timeout value
        /// </summary>
        public int CPULimit
        {
            get
            {
                // The metabase holds CPULimit in thousandths, so a stored 25000 reads back as 25
                // and writing 25 stores 25000. Integer division drops any remainder.
                return (Convert.ToInt32(m_appPoolEntry.Properties["CPULimit"][0])/1000);
            }

            set
            {
                m_appPoolEntry.Properties["CPULimit"][0] = value * 1000;
                // Each setter commits at once, so setting several properties costs one metabase
                // write each.
                m_appPoolEntry.CommitChanges();
            }
        }
       
        public AppPoolIdentityType Identity
        {
            get
            {
                // Codes outside 0 to 2 come back as UnKnown instead of throwing.
                switch (Convert.ToInt32(m_appPoolEntry.Properties["AppPoolIdentityType"][0]))
                {
                    case 0: return AppPoolIdentityType.LocalSystem;
                    case 1: return AppPoolIdentityType.LocalService;
                    case 2: return AppPoolIdentityType.NetworkService;
                    default:
                        return AppPoolIdentityType.UnKnown;
                }
            }
            set
            { 
               m_appPoolEntry.Properties["AppPoolIdentityType"][0]=(int)value;
               m_appPoolEntry.CommitChanges();
            }
        }

        /// <summary>
        /// Interval time of recycle 
        /// </summary>
        public int PeriodicRestartTime
        {
            get { return Convert.ToInt32(m_appPoolEntry.Properties["PeriodicRestartTime"][0]); }
            set
            {
                m_appPoolEntry.Properties["PeriodicRestartTime"][0] = value;
                m_appPoolEntry.CommitChanges();
            }
        }

        /// <summary>
        ///  Interval request times  of recycle  
        /// </summary>
        public int PeriodicRestartRequests
        {
            get { return Convert.ToInt32(m_appPoolEntry.Properties["PeriodicRestartRequests"][0]); }
            set {
                m_appPoolEntry.Properties["PeriodicRestartRequests"][0] = value;
                m_appPoolEntry.CommitChanges();
              }
        }

        /// <summary>
        /// Operating state
        /// </summary>
        public AppPoolState State
        {
            get
            { 
                // Codes other than 2 and 4 map to UnKnown, so a pool that is starting or stopping
                // reports UnKnown.
                switch (Convert.ToInt32(m_appPoolEntry.Properties["AppPoolState"][0]))
                {
                    case (int)AppPoolState.Run: return AppPoolState.Run;
                    case (int)AppPoolState.Stop: return AppPoolState.Stop;
                    default:
                        return AppPoolState.UnKnown;
                }
            }
        }

        /// <summary>
        /// Recycle 
        /// </summary>
        public bool recycle()
        {
            // Any failure, including a missing Recycle method, is swallowed and reported only as
            // false.
            try
            {
                m_appPoolEntry.Invoke("Recycle",null );
                m_appPoolEntry.CommitChanges();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// start the  application pool
        /// </summary>
        public bool start()
        {
            try
            {
                // AppPoolState only reports the state; the pool's Start method starts it, and the
                // state then reads 2, the value AppPoolState.Run maps from.
                m_appPoolEntry.Invoke("Start", null);
                m_appPoolEntry.CommitChanges();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// stop the application pool
        /// </summary>
        public bool stop()
        {
            try
            {
                // The pool's Stop method stops it; the state then reads 4, the value
                // AppPoolState.Stop maps from.
                m_appPoolEntry.Invoke("Stop", null);
                m_appPoolEntry.CommitChanges();
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region IDisposable 成员

        /// <summary>
        /// After Dispose the entry is null, so any later member access throws
        /// NullReferenceException.
        /// </summary>
        void IDisposable.Dispose()
        {
            m_appPoolEntry.Close();
            m_appPoolEntry=null;
        }

        #endregion
    }
}
