/*
 * Keeps a static table of compression and decompression jobs, one per FTP user, with a cap for
 * each kind of job and a cap on their sum. It also has helpers that list archives and measure
 * folders. InitComprocessManager must run first: it sets the WinRAR key and the caps and creates
 * the table, which is null until then. GetInstance admits a job, Comprocess and UnComprocess start
 * it and drop it again if it throws, and GetProcessState or GetActiveComperssCount remove it once
 * it is idle or its process is gone. BackupFile and the size helpers build short-lived Comprocess
 * objects that never enter the table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public static class ComprocessManager
    {
        /// <summary>
        /// RAR注册KEY值
        /// 最大压缩并发数
        /// 最大解压并发数
        /// </summary>
        private static  string key_WinRar = "";
        /// <summary>
        /// Maps an FTP user name to that user's single job; GetInstance adds at most one entry per
        /// user and only while the total stays under m_maxcompress + m_maxuncompress.
        /// </summary>
        private static  Dictionary<string, Comprocess> m_dic = null;
        /// <summary>
        /// InitComprocessManager replaces these caps, and GetInstance compares the per-type entry
        /// counts against them.
        /// </summary>
        private static  int m_maxcompress = 0;
        private static  int m_maxuncompress = 10;
        private static Thread m_Thread = null;

        /// <summary>
        /// 备份文件
        /// </summary>
        /// <param name="pwd">密码</param>
        /// <param name="filepath">文件路径</param>
        /// <param name="rarfile">压缩后的文件完整路径</param>
        public static bool BackupFile(string pwd, string filepath, string rarfile)
        {
            // The job runs at once without an entry in m_dic, so neither the queue caps nor the
            // one-job-per-user rule apply to it.
            Comprocess comprocess = new Comprocess("", ComproessType.Comproess);
            if (comprocess == null)
                return false;
            else
                return comprocess.Compress(pwd,filepath,rarfile);
        }

        /// <summary>
        /// The estimate comes from a Comprocess of the requested type that is never registered, so
        /// it takes no queue slot.
        /// </summary>
        public static double  BudgetSize(string file,ComproessType type)
        {
            Comprocess com = new Comprocess(key_WinRar,type);
            return com.BudgetSize(file);
        }
        public static bool Comprocess(string Ftpuser,string path,string file)
        {
            // GetInstance returns null when this user already has a job; that case returns false
            // here. A job that throws is taken out of the queue.
            Comprocess comprocess = GetInstance(Ftpuser,ComproessType.Comproess);
            if (comprocess == null)
                return false;
            else
            {
                // After a normal return the entry stays in m_dic until GetProcessState finds it
                // idle or GetActiveComperssCount finds its process gone.
                try { return comprocess.Compress(path,file); }
                catch { m_dic.Remove(Ftpuser); throw; }
            }
        }
        public static int GetActiveComperssCount(ComproessType type)
        {
            int num = 0;
            // The loop runs over a filtered copy rather than m_dic itself, so removing dead
            // entries from m_dic inside the loop does not break the enumeration.
            foreach (KeyValuePair<string, Comprocess> temp in GetComprocessList(type))
            {        
                // An entry counts as active only while a system process with its ID still exists;
                // otherwise it is pruned, so calling this also cleans up the table.
                if (GetSystemProcess(temp.Value.ID) != null)
                {
                    num++;
                }
                else
                {
                    m_dic.Remove(temp.Key);//顺势将其移除

                }
            }
            return num;
        }

        /// <summary>
        /// 返回文件夹
        /// </summary>
        /// <param name="path"></param>
        public static string getAllDerectories(string path)
        {
            string returnStr = string.Empty;
            DirectoryInfo info = new DirectoryInfo(path);
            if (!info.Exists)
            {
                throw new Exception("Directory not found!");
            }

            DirectoryInfo[] dirs = info.GetDirectories();
            // Only direct children are listed, each followed by a semicolon: subfolders a and b
            // give "a;b;", and a folder with none gives an empty string.
            foreach (DirectoryInfo dir in dirs)
                returnStr += dir.Name + ";";
            return returnStr;
        }
        /// <summary>
        /// ///获取当前压缩类型的数量  以方便添加任务中的判断
        /// </summary>
        /// <param name="type"></param>
        private static int GetCompressCount(ComproessType type)
        {
            int num = 0;
            // Counts the entries of one type across all users; GetInstance uses this count for the
            // per-type caps.
            foreach (KeyValuePair<string, Comprocess> temp in m_dic)
            {
                if (temp.Value.Type == type)
                {
                    num++;
                }
            }
            return num;
        }
        public static string getCompressFileList(string path)
        {
            StringBuilder str = new StringBuilder();
            DirectoryInfo info = new DirectoryInfo(path);
            if (!info.Exists)
            {
                throw new Exception("Directory [" + path + "]not found!");
            }
            
            // Only files directly in the folder are checked, and the extension test ignores case,
            // so .RAR and .Zip match too.
            foreach (FileInfo f in info.GetFiles())
            {
                string extension = f.Extension;
                if (extension.ToLower().Equals(".rar") || extension.ToLower().Equals(".zip"))
                {
                    // Each record is name, size in bytes and last write time, joined by commas and
                    // ended by a semicolon; a 2048-byte a.rar gives "a.rar,2048," then its
                    // yyyy-MM-dd HH:mm:ss time and ";".
                    str.Append(f.Name).Append(",").Append(f.Length).Append(",").Append(f.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")).Append(";");
                }
            }

            return str.ToString();
        }

        /// <summary>
        /// 获取当前请求对象
        /// </summary>
        /// <param name="name"></param>
        public static Comprocess GetComprocess(string name)
        {
            // Returns null for a user with no job instead of throwing.
            if (m_dic.ContainsKey(name))
            {
                return m_dic[name];
            }
            return null;
        }
        /// <summary>
        /// 获取当前指定类型的请求对象集合
        /// </summary>
        /// <param name="type"></param>
        private static Dictionary<string, Comprocess> GetComprocessList(ComproessType type)
        {
            Dictionary<string, Comprocess> dicTemp = new Dictionary<string, Comprocess>();
            foreach (KeyValuePair<string, Comprocess> temp in m_dic)
            {
                if (temp.Value.Type == type)
                {
                    dicTemp.Add(temp.Key, temp.Value);
                }
            }
            return dicTemp;
        }

        /// <summary>
        /// 获取文件夹大小(压缩时格式)
        /// </summary>
        /// <param name="tagPath">路径</param>
        public static double GetDerectorieFileSize(string tagPath)
        {
            Comprocess comproces = new Comprocess(key_WinRar,ComproessType.Comproess);
            DirectoryInfo dr = new DirectoryInfo(tagPath);
            FileInfo f = new FileInfo(tagPath);
            // A path naming an existing file returns that file's length; any other path is treated
            // as a folder and measured by the Comprocess helper.
            if (f.Exists)
            {
                return f.Length;
            }
            return comproces.GetDirectoryFileSize(dr);
        }
        /// <summary>
        /// Adds up file lengths through the whole tree and, through the ref counters, counts every
        /// subfolder and file it passes. A folder with files of 10 and 20 bytes and one subfolder
        /// holding a 5-byte file returns 35 and adds 1 to num and 3 to file_num. A missing folder
        /// adds nothing and returns 0.
        /// </summary>
        private static Int64 GetDirectoryFileSize(DirectoryInfo dir, ref int num, ref int file_num)
        {
            Int64 size = 0;
            if (dir.Exists)
            {
                FileInfo[] files = dir.GetFiles(); DirectoryInfo[] dirs = dir.GetDirectories(); 
                num += dirs.Length; file_num += files.Length;
                foreach (FileInfo file in files)
                {
                    size += file.Length;
                }
                foreach (DirectoryInfo dirChilds in dirs)
                {
                    size += GetDirectoryFileSize(dirChilds, ref num, ref file_num);
                }
            }
            return size;
        }

        /// <summary>
        ///  (格式: "文件夹数量;文件数量;文件大小")获取当前文件(文件夹信息
        /// </summary>
        /// <param name="targetPath">文件路径</param>
        public static string GetDirectoryInfo(string targetPath)
        {
            // Analyze fills size, but the result uses only num, file_num and filesize. A path that
            // matches neither branch yields "0; 0; 0".
            int file_num = 0; int num = 0; long filesize = 0; long size;
            // A file, or a path with a file-name part that is not a directory, takes the archive
            // analysis branch.
            if (File.Exists(targetPath) || (!Directory.Exists(targetPath) && !string.IsNullOrEmpty(Path.GetFileName(targetPath))))
            {
                Comprocess comproces = new Comprocess(key_WinRar, ComproessType.Comproess);
                comproces.Analyze(targetPath, out num, out file_num, out size, out filesize);
            }
            else if (Directory.Exists(targetPath))
            {
                DirectoryInfo dir = new DirectoryInfo(@targetPath);
                filesize = GetDirectoryFileSize(dir, ref num, ref file_num);
            }

            // Fields are joined by a semicolon and a space, in the order folders, files, total
            // bytes, for example "1; 3; 35".
            return string.Format("{0}; {1}; {2}", num, file_num, filesize);
        }
        public static Comprocess GetInstance(string FtpUser, ComproessType type)
        {
            // Checks run in order: total capacity, then the slots of the requested type.
            if (m_dic.Count >= m_maxcompress + m_maxuncompress)//队列已满
            {
                throw new Exception("System queue is full!");
            }

            // With caps of 2 and 10, a third compression job is refused here even though the total
            // stays below 12.
            if (type == ComproessType.Comproess && GetCompressCount(ComproessType.Comproess) >= m_maxcompress)//压缩队满
            {
                throw new Exception("System Compress queue is full!");
            }

            if (type == ComproessType.UnComproess && GetCompressCount(ComproessType.UnComproess) >= m_maxuncompress)//解压队满
            {
                throw new Exception("System UnCompress queue is full!");
            }
            // The caps are tested before the duplicate check, so a user who already has a job gets
            // an exception rather than null when the queue is full. The new entry is registered
            // before any work starts, and its Asynchronous flag is cleared.
            if (!m_dic.ContainsKey(FtpUser))
            {
                Comprocess com = new Comprocess(key_WinRar, type);
                com.Asynchronous = false;
                m_dic.Add(FtpUser, com);
                return com;
            }
            return null;
        }
        /// <summary>
        /// 获取当前请求的状态
        /// </summary>
        /// <param name="FtpUser"></param>
        public static int GetProcessState(string FtpUser)
        {
            if (!m_dic.ContainsKey(FtpUser))
                throw new Exception("no find the compress!");
            Comprocess com = m_dic[FtpUser];
            // A busy job returns 0; an idle one is removed and returns 1, so a second query for
            // the same user then throws.
            if (com.IsBusy)
            {
                return 0;
            }
            else
            {
                m_dic.Remove(FtpUser);
                return 1;
            }
        }
        public static System.Diagnostics.Process GetSystemProcess(int proId)
        {
            // Scans every process on the machine and returns null when no process has the given
            // ID.
            Process[] pro = Process.GetProcesses();
            foreach (Process p in pro)
            {
                if (p.Id == proId)
                {
                    return p;
                }
            }
            return null;
        }

        public static bool HasCompressTask(string FtpUser)
        {
            return m_dic.ContainsKey(FtpUser);
        }
      
        public static void InitComprocessManager(string key_winrar, int maxcompress, int maxuncompress)
        {
            // A null or empty key keeps the key already stored.
            key_WinRar = !string.IsNullOrEmpty(key_winrar) ? key_winrar : key_WinRar;
            m_maxuncompress = maxuncompress;
            m_maxcompress = maxcompress;
            // Replacing the table drops any jobs registered earlier; the sum of the caps only sets
            // the starting capacity.
            m_dic = new Dictionary<string, Comprocess>(m_maxcompress+m_maxuncompress);
        
            // Ends every process named WinRAR that is running when the manager starts.
            foreach (Process pro in Process.GetProcessesByName("WinRAR"))
            {
                pro.Kill();
            }
        }
        public static bool UnComprocess(string Ftpuser, string file, string path)
        {
            Comprocess comprocess = GetInstance(Ftpuser, ComproessType.UnComproess);
            if (comprocess  == null)
                return false;
            // The target folder is created if it is missing; a failure here takes the job out of
            // the queue.
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // As with compression, a successful job stays registered until GetProcessState or
                // GetActiveComperssCount removes it.
                return comprocess.unCompress(file, path);
            }
            catch { m_dic.Remove(Ftpuser); throw; }
        }

    }
}
