/*
 * Holds the manager's settings as process-wide static fields behind get/set properties, so every
 * class that uses them reads and writes one shared copy. LoadConfig fills only a few of them.
 * LogPath and AppPath come trimmed from AppSettings, the two init folders are built from AppPath,
 * and three values are fixed in code. Every other setting stays null, or 0 for the ints, until
 * some caller assigns it. LoadConfig should therefore run before any code reads LogPath, AppPath
 * or the init folders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Configuration;

namespace com.lanlato.VHost.VHostSocket.VHostManager
{
    /// <summary>
    /// 加载配置信息
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Starts as an empty list, so PublicIP is not null unless a caller assigns null.
        /// </summary>
        private static List<string> m_PublicIP = new List<string>();
        /// <summary>
        /// Holds the value fixed in LoadConfig until a setter replaces it. The next LoadConfig call
        /// puts the fixed value back.
        /// </summary>
        private static string m_AnalyzeIISLogExePath;
        /// <summary>
        /// The trimmed AppSettings "AppPath" value. It is the same base that the two init folders
        /// are built from.
        /// </summary>
        private static string m_AppPath;
        private static string m_AspNetGroupName;
        private static string m_CDNIP;
        private static string m_ClientIP;
        /// <summary>
        /// Stored as a string, not a bool, and never parsed here, so each caller decides which text
        /// counts as on.
        /// </summary>
        private static string m_downloadlog;
        private static string m_IISGroupName;
        /// <summary>
        /// Built once in LoadConfig as AppPath plus "HttpErrors". It is not rebuilt afterwards.
        /// </summary>
        private static string m_InitializeErrorFilePath;
        /// <summary>
        /// Built once in LoadConfig as AppPath plus "webinit". It is not rebuilt afterwards.
        /// </summary>
        private static string m_InitializeWebFilePath;
        private static string m_IPbackupPath;
        /// <summary>
        /// The int settings stay 0 until a caller sets them, because LoadConfig does not assign
        /// them.
        /// </summary>
        private static int m_IpBackUpTimeSpan;
        private static string m_ListIISLogExePath;
        /// <summary>
        /// Kept as text although it names a time span, so every reader must parse it. It is null
        /// until a caller assigns it.
        /// </summary>
        private static string m_scpTimeSpan;
        private static string m_DefaultErrorPageDirectory;
        private static string m_keywinrar;
        private static string m_LogPath;
        private static int m_maxcompress;
        private static string m_msgReceiver;
        private static string m_msgSendBy;
        private static string m_NetConnectionID;
        private static string m_onlineRarPath;
        private static string m_onlineUnRarPath;
        private static string m_RecoveryBat;
        /// <summary>
        /// LoadConfig sets this to a constant in code rather than from an AppSettings key, so a
        /// value set through the setter lasts only until the next load.
        /// </summary>
        private static string m_ScpPassword;
        private static string m_SecurityIPs;
        private static int m_tryConectionnum;
        private static int m_unCompressNum;
        private static string m_UpdateBat;
        private static string m_UpdateFileName;
        private static string m_UpdateFilePath;
        private static string m_UpgradePacketPath;
        /// <summary>
        /// LoadConfig assigns this from a constant in code, like m_ScpPassword, so it is never null
        /// after a load.
        /// </summary>
        private static string m_DirKey;
        /// <summary>
        /// A string like m_downloadlog, and no parsing happens here.
        /// </summary>
        private static string m_debug;
        private static string m_SubnetMask;
        private static string m_VHostDisk;
        private static string m_VHostUserGroupName;

        /// <summary>
        /// 加载配置文件
        /// </summary>
        public static void LoadConfig()
        {
            // Each key is trimmed on read; a missing AppSettings key makes Trim throw, which is
            // logged and thrown on to the caller.
            StringBuilder msgstr = new StringBuilder();
            // Nothing is rolled back if a step throws. Fields assigned earlier in the block keep
            // their new values, and later fields keep whatever they held before.
            try
            {
                // Each step assigns one field and then appends a "LoadConfig[key]value" line to
                // msgstr, in the same order as the assignments.
                m_ScpPassword = "<scp-password>";
                msgstr.Append("LoadConfig[ScpPassword]" + m_ScpPassword + Environment.NewLine);

                m_DirKey = "<dir-key>";
                msgstr.Append("LoadConfig[DirKey]" + m_DirKey + Environment.NewLine);

                // LogPath is read before AppPath. A missing LogPath key therefore stops the load
                // after only ScpPassword and DirKey have been set.
                m_LogPath = ConfigurationManager.AppSettings["LogPath"].Trim();
                msgstr.Append("LoadConfig[LogPath]" + m_LogPath + Environment.NewLine);

                // Both init folders are built under AppPath: "webinit" for web files and
                // "HttpErrors" for error pages.
                m_InitializeWebFilePath = Path.Combine(ConfigurationManager.AppSettings["AppPath"].Trim(), "webinit");

                // The trace line records the combined folder, not the raw AppPath setting.
                msgstr.Append("LoadConfig[InitializeWebFilePath]" + m_InitializeWebFilePath + Environment.NewLine);

                // AppPath is read and trimmed again for each use. With an AppPath of " D:\VHost ",
                // this step gives "D:\VHost\HttpErrors".
                m_InitializeErrorFilePath = Path.Combine(ConfigurationManager.AppSettings["AppPath"].Trim(),"HttpErrors");

                msgstr.Append("LoadConfig[InitializeErrorFilePath]" + m_InitializeErrorFilePath + Environment.NewLine);

                // A missing AppPath key throws at the first Path.Combine. That leaves AppPath and
                // both init folders with their old values.
                m_AppPath = ConfigurationManager.AppSettings["AppPath"].Trim();
                msgstr.Append("LoadConfig[AppPath]:" + m_AppPath + Environment.NewLine);

                // This path is fixed here rather than read from AppSettings.
                m_AnalyzeIISLogExePath ="C:\\Inetpub\\wwwroot\\system\\exe\\IISLogAnalyze";

                // This is the last step of the load, so reaching it means every loaded field has
                // been assigned.
                msgstr.Append("LoadConfig[AnalyzeIISLogExePath]" + m_AnalyzeIISLogExePath + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, is logged before the rethrow.
                // This happens whichever step failed.
                LogWriter.writeLog(ex.ToString(), true);
                // A bare throw keeps the original stack trace, so the caller sees which read
                // failed and must handle the exception itself.
                throw;
            }
        }

        /// <summary>
        /// 获取或设置分析IIS日志程序路径
        /// </summary>
        public static string AnalyzeIISLogExePath
        {
            // Calling LoadConfig again overwrites this property and the other loaded settings. Any
            // values set earlier through their setters are discarded.
            get { return Config.m_AnalyzeIISLogExePath; }
            set { Config.m_AnalyzeIISLogExePath = value; }
        }

        /// <summary>
        /// 获取或设置应用路径
        /// </summary>
        public static string AppPath
        {
            // The setter changes only this field. InitializeWebFilePath and
            // InitializeErrorFilePath keep the folders built from the AppPath read at load time.
            get { return Config.m_AppPath; }
            set { Config.m_AppPath = value; }
        }

        /// <summary>
        /// 获取或设置ASPNET用户组名称
        /// </summary>
        public static string ASPNETGroupName
        {
            get { return Config.m_AspNetGroupName; }
            set { Config.m_AspNetGroupName = value; }
        }

        /// <summary>
        /// 获取或设置CDNIP
        /// </summary>
        public static string CDNIP
        {
            get { return Config.m_CDNIP; }
            set { Config.m_CDNIP = value; }
        }

        /// <summary>
        /// 获取或设置客户端IP地址
        /// </summary>
        public static string ClientIP
        {
            get { return Config.m_ClientIP; }
            set { Config.m_ClientIP = value; }
        }

        /// <summary>
        /// 获取或设置是否为测试状态
        /// </summary>
        public static string Debug
        {
            // Returned as stored text. This class applies no true/false test to it.
            get { return m_debug; }
            set { m_debug = value; }
        }

        /// <summary>
        /// 获取或设置网站默认404页存放目录(单机路径)
        /// </summary>
        public static string DefaultErrorPageDirectory
        {
            get { return Config.m_DefaultErrorPageDirectory; }
            set { Config.m_DefaultErrorPageDirectory = value; }
        }

        /// <summary>
        /// 获取或设置日志目录密钥
        /// </summary>
        public static string DirKey
        {
            // LoadConfig fills this from a constant in code. A value assigned here is replaced on
            // the next load.
            get { return Config.m_DirKey; }
            set { Config.m_DirKey = value; }
        }

        /// <summary>
        /// 获取或设置是否把日志写入数据库
        /// </summary>
        public static string DownLoadLog
        {
            // Null until a caller assigns it, because LoadConfig does not read it.
            get { return m_downloadlog; }
            set { m_downloadlog = value; }
        }

        /// <summary>
        /// 获取或设置IIS用户组名称
        /// </summary>
        public static string IISGroupName
        {
            get { return m_IISGroupName; }
            set { m_IISGroupName = value; }
        }

        /// <summary>
        /// 获取或设置初始化配置文件存放目录
        /// </summary>
        public static string InitializeErrorFilePath
        {
            // The setter can point this anywhere. It no longer has to stay under AppPath once it
            // is assigned directly.
            get { return Config.m_InitializeErrorFilePath; }
            set { Config.m_InitializeErrorFilePath = value; }
        }

        /// <summary>
        /// 获取或设置初始化配置文件存放目录
        /// </summary>
        public static string InitializeWebFilePath
        {
            get { return Config.m_InitializeWebFilePath; }
            set { Config.m_InitializeWebFilePath = value; }
        }

        /// <summary>
        /// 获取或设置IP自动备份文件的路径
        /// </summary>
        public static string IPBackUpPath
        {
            get { return m_IPbackupPath; }
            set { m_IPbackupPath = value; }
        }

        /// <summary>
        /// 获取或设置备份下载IP地址数据的时间间隔
        /// </summary>
        public static int IPBackUpTimeSpan
        {
            // The unit is not fixed by this class. The value is only stored and returned.
            get { return m_IpBackUpTimeSpan; }
            set { m_IpBackUpTimeSpan = value; }
        }

        /// <summary>
        /// 获取或设置WINRAR的KEY值
        /// </summary>
        public static string Key_WinRar
        {
            get { return m_keywinrar; }
            set { m_keywinrar = value; }
        }

        /// <summary>
        /// 获取或设置列出存储于指定文件夹下的IIS日志
        /// </summary>
        public static string ListIISLogExePath
        {
            get { return m_ListIISLogExePath; }
            set { m_ListIISLogExePath = value; }
        }

        /// <summary>
        /// 获取或设置日志文件保存的绝对路径
        /// </summary>
        public static string LogPath
        {
            // Null until LoadConfig runs or a caller assigns it. After a load it holds the trimmed
            // AppSettings "LogPath" value.
            get { return m_LogPath; }
            set { m_LogPath = value; }
        }

        /// <summary>
        /// 获取或设置最大压缩级别
        /// </summary>
        public static int MaxCompress
        {
            get { return m_maxcompress; }
            set { m_maxcompress = value; }
        }

        /// <summary>
        /// 获取或设置消息接收人
        /// </summary>
        public static string MsgReceiver
        {
            get { return m_msgReceiver; }
            set { m_msgReceiver = value; }
        }

        /// <summary>
        /// 获取或设置消息发送人
        /// </summary>
        public static string MsgSendBy
        {
            get { return m_msgSendBy; }
            set { m_msgSendBy = value; }
        }

        /// <summary>
        /// 获取或设置外网网卡连接名称
        /// </summary>
        public static string NetConnectionID
        {
            get { return m_NetConnectionID; }
            set { m_NetConnectionID = value; }
        }

        /// <summary>
        /// 获取或设置Online打包程序目录
        /// </summary>
        public static string onlineRarPath
        {
            get { return m_onlineRarPath; }
            set { m_onlineRarPath = value; }
        }

        /// <summary>
        /// 获取或设置Online解包程序目录
        /// </summary>
        public static string onlineUnRarPath
        {
            get { return m_onlineUnRarPath; }
            set { m_onlineUnRarPath = value; }
        }
        /// <summary>
        /// 公网IP
        /// </summary>
        public static List<string> PublicIP
        {
            // Returns the shared list itself, so callers that add to it change the value every
            // other caller sees.
            get { return m_PublicIP; }
            // The setter stores the caller's list object itself. Later changes the caller makes to
            // that list show through PublicIP.
            set { m_PublicIP = value; }
        }
        /// <summary>
        /// 获取或设置IP恢复文件地址
        /// </summary>
        public static string RecoveryBat
        {
            get { return m_RecoveryBat; }
            set { m_RecoveryBat = value; }
        }

        /// <summary>
        /// 获取或设置Online FTP备份时使用的解压密码
        /// </summary>
        public static string ScpPassword
        {
            get { return m_ScpPassword; }
            // Replaces the value LoadConfig fixed in code, but only until LoadConfig runs again.
            set { m_ScpPassword = value; }
        }

        /// <summary>
        /// 获取或设置添加了BAT脚本后重启Online程序的时间间隔
        /// </summary>
        public static string ScpTimeSpan
        {
            // Plain text with no format check, so a value that is not a number is accepted here.
            get { return m_scpTimeSpan; }
            set { m_scpTimeSpan = value; }
        }

        /// <summary>
        /// 获取或设置Secity服务器内网IP
        /// </summary>
        public static string SecuirtyIPs
        {
            get { return m_SecurityIPs; }
            set { m_SecurityIPs = value; }
        }

        /// <summary>
        /// 获取或设置服务器子网掩码
        /// </summary>
        public static string SubnetMask
        {
            get { return m_SubnetMask; }
            // Stored as text. No check is made that it is a valid mask.
            set { m_SubnetMask = value; }
        }

        /// <summary>
        /// 获取或设置最大尝试连接次数
        /// </summary>
        public static int TryConectionNum
        {
            get { return m_tryConectionnum; }
            // A plain int with no range check, so zero or negative values are kept as given.
            set { m_tryConectionnum = value; }
        }

        /// <summary>
        /// 获取或设置解压次数
        /// </summary>
        public static int UnCompressNum
        {
            get { return m_unCompressNum; }
            // Like the other int settings, this is never filled by LoadConfig.
            set { m_unCompressNum = value; }
        }

        /// <summary>
        /// 获取或设置Online程序更新脚本
        /// </summary>
        public static string UpdateBat
        {
            get { return m_UpdateBat; }
            set { m_UpdateBat = value; }
        }

        /// <summary>
        /// 获取或设置Online程序更新文件名
        /// </summary>
        public static string UpdateFileName
        {
            get { return m_UpdateFileName; }
            set { m_UpdateFileName = value; }
        }

        /// <summary>
        /// 获取或设置Online程序更新文件的路径
        /// </summary>
        public static string UpdateFilePath
        {
            get { return m_UpdateFilePath; }
            set { m_UpdateFilePath = value; }
        }

        /// <summary>
        /// 获取或设置Online更新程序压缩包的路径
        /// </summary>
        public static string UpgradePacketPath
        {
            get { return m_UpgradePacketPath; }
            set { m_UpgradePacketPath = value; }
        }

        /// <summary>
        /// 获取或设置VHost与Online备份存放盘符
        /// </summary>
        public static string VHostDisk
        {
            get { return m_VHostDisk; }
            // Stored as given. No drive or path format is enforced.
            set { m_VHostDisk = value; }
        }

        /// <summary>
        /// 获取或设置共享FTP VHOST用户所在组
        /// </summary>
        public static string VHostUserGroupName
        {
            get { return m_VHostUserGroupName; }
            // Null until a caller assigns it, because LoadConfig does not read it.
            set { m_VHostUserGroupName = value; }
        }
    }
}
