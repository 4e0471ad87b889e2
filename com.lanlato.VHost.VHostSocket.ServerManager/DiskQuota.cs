/*
 * Wraps the Windows disk quota COM control to add, read, change and delete a user's quota entry on
 * a volume. Each method builds its own controller, initializes it on the given volume, and then
 * finds or adds the user. Sizes are given in megabytes and turned into bytes for the control.
 * Wherever a limit is set, the warning threshold is set to the limit divided by 1.2.
 */
using System;
using DiskQuotaTypeLibrary;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    /// <summary>
    /// Manager disk quota
    /// </summary>
    public class DiskQuota
    {
        /// <summary>
        /// Allocation new disk quota 
        /// </summary>
        /// <param name="Disk">disk name</param>
        /// <param name="UserName">user name</param>
        /// <param name="Quota">disk quota</param>
        public static void allotNewDiskQuota(string Disk, string UserName, int Quota)
        {
                // Nothing here catches exceptions, so errors from the COM control reach the
                // caller.
                DiskQuotaControlClass diskQuotaController = new DiskQuotaControlClass();

                // The true argument opens the volume's quota data for writing, which adding,
                // changing and deleting entries need.
                diskQuotaController.Initialize(Disk, true);
                // Turns off account-name lookup for the entries the controller returns.
                diskQuotaController.UserNameResolution = UserNameResolutionConstants.dqResolveNone;

                DIDiskQuotaUser user = diskQuotaController.AddUser(UserName);
                // Converting to double before multiplying avoids int overflow: 4096 MB gives
                // 4294967296 bytes, past int.MaxValue. Because the threshold is the limit divided
                // by 1.2, a 120 MB quota gives a 100 MB warning level.
                user.QuotaLimit =Convert.ToDouble(Quota)*1024*1024;
                user.QuotaThreshold = Convert.ToDouble(Quota) / 1.2 * 1024 * 1024;
                user = null;
                diskQuotaController = null;
        }

        /// <summary>
        /// Get user disk quota information
        /// </summary>
        /// <param name="Disk">disk name</param>
        /// <param name="UserName">user name</param>
        /// <returns>disk quota information</returns>
        public static QuotaInfo getQuotaInfo(string Disk, string UserName)
        {
            QuotaInfo info = new QuotaInfo();
                DiskQuotaControlClass diskQuotaController = new DiskQuotaControlClass();
                diskQuotaController.Initialize(Disk, true);
                // The logon name is turned into a SID for the lookup. Byte counts are divided back
                // into megabytes, so 52428800 bytes used reads as 50.
                DIDiskQuotaUser user = diskQuotaController.FindUser(diskQuotaController.TranslateLogonNameToSID(UserName));
                info.ExpendedQuota = Convert.ToDouble(user.QuotaUsed) / 1024d / 1024d;
                info.TotalQuota = Convert.ToDouble(user.QuotaLimit) / 1024d / 1024d;
                // Drops the user object's cached values, so later reads fetch them again.
                user.Invalidate();
                user = null;
                diskQuotaController = null;

                return info;
        }

        /// <summary>
        /// Delete user disk quota
        /// </summary>
        /// <param name="Disk">disk name</param>
        /// <param name="UserName">user name</param>
        public static void deleteQuota(string Disk, string UserName)
        {
                DiskQuotaControlClass diskQuotaController = new DiskQuotaControlClass();
                diskQuotaController.Initialize(Disk, true);
                DIDiskQuotaUser user = diskQuotaController.FindUser(diskQuotaController.TranslateLogonNameToSID(UserName));
                // If no entry is found, the delete does nothing.
                if (user!= null)
                {
                    diskQuotaController.DeleteUser(user);
                    user = null;
                }
                diskQuotaController = null;
        }

        /// <summary>
        /// reset user disk quota
        /// </summary>
        /// <param name="Disk">disk name</param>
        /// <param name="UserName">user name</param>
        /// <param name="TotalQuota">disk quota</param>
        /// <param name="UsedQuota">used disk quota</param>
        public static void resetQuota(string Disk, string UserName, int TotalQuota, int UsedQuota)
        {
           
                DiskQuotaControlClass diskQuotaController = new DiskQuotaControlClass();
                diskQuotaController.Initialize(Disk, true);

                DIDiskQuotaUser user = diskQuotaController.FindUser(diskQuotaController.TranslateLogonNameToSID(UserName));
                // Unlike deleteQuota, a missing entry here throws.
                if (user == null)
                    throw new Exception("no quota information of this user");

                // Uses the same byte conversion and 1.2 threshold ratio as allotNewDiskQuota.
                user.QuotaLimit = Convert.ToDouble(TotalQuota) * 1024 * 1024;
                user.QuotaThreshold = Convert.ToDouble(TotalQuota) / 1.2 * 1024 * 1024;
                user.Invalidate();
                user = null;
                diskQuotaController = null;
        }

        /// <summary>
        /// set user disk quota 
        /// </summary>
        /// <param name="Disk">disk name</param>
        /// <param name="UserName">user name</param>
        /// <param name="Quota">disk quota</param>
        public static void setQuota(string Disk, string UserName, int Quota)
        {
          
                DiskQuotaControlClass diskQuotaController = new DiskQuotaControlClass();
                diskQuotaController.Initialize(Disk, true);

                DIDiskQuotaUser user = diskQuotaController.FindUser(diskQuotaController.TranslateLogonNameToSID(UserName));
                if (user == null)
                    throw new Exception("no quota information of this user");

                // Sets the same limit and threshold as resetQuota does.
                user.QuotaLimit = Convert.ToDouble(Quota) * 1024 * 1024;
                user.QuotaThreshold = Convert.ToDouble(Quota) / 1.2 * 1024 * 1024;
                user.Invalidate();
                user = null;
                diskQuotaController = null;

          
        }
    }
}
