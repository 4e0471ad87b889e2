/*
 * Appends text lines to log files under Config.LogPath, creating that folder when the class is
 * first touched. One overload picks a dated error or work file and prefixes each line with the
 * current time and Config.ClientIP. The other two write the bare message, either to a given path
 * or to a named file in the log folder, appending or overwriting. All three share one lock and
 * return true, so a failure shows up as an exception, not as false.
 */
using System;
using System.IO;

namespace com.lanlato.VHost.VHostSocket.VHostManager
{
    /// <summary>
    /// 输出日志类
    /// </summary>
    public static class LogWriter
    {
        /// <summary>
        /// Runs once before the first writeLog call, so the files can be opened without checking
        /// the folder; a folder removed later is not created again.
        /// </summary>
        static LogWriter()
        {
            if (!Directory.Exists(Config.LogPath))
            {
                Directory.CreateDirectory(Config.LogPath);
            }
        }

        /// <summary>
        /// Shared by all three overloads, so within this process no two threads write through this
        /// class at the same moment.
        /// </summary>
        static Object LogLock = new Object();

        /// <summary>
        /// 生成日志
        /// </summary>
        /// <param name="msg">日志信息</param>
        /// <param name="isError">是否错误日志</param>
        public static bool writeLog(string msg, bool isError)
        {
            string path = Config.LogPath;
            string name = string.Empty;


            if (isError)
            {
                // One file per local calendar day: the name changes at midnight, so later entries
                // start a new file.
                name = Path.Combine(path, "error_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");

                lock (LogLock)
                {
                    using (StreamWriter sw = new StreamWriter(name, true))
                    {
                        // Each line reads [time][client]message, with the time in the current
                        // culture's default format.
                        sw.WriteLine("[" + DateTime.Now.ToString() + "][" + Config.ClientIP + "]" + msg);
                        sw.Flush();
                        sw.Close();
                    }
                }
            }
            else
            {
                name = Path.Combine(path, "work_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                lock (LogLock)
                {
                    using (StreamWriter sw = new StreamWriter(name, true))
                    {
                        sw.WriteLine("[" + DateTime.Now.ToString() + "][" + Config.ClientIP + "]" + msg);
                        sw.Flush();
                        sw.Close();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 生成日志
        /// </summary>
        /// <param name="filePath">日志路径</param>
        /// <param name="msg">日志内容</param>
        /// <returns>是否成功</returns>
        public static bool writeLog(string filePath, string msg)
        {
            StreamWriter sw = null;

            lock (LogLock)
            {
                // The path is used as given; a relative path resolves against the process's
                // current directory.
                using (sw = new StreamWriter(filePath, true))
                {
                    sw.WriteLine(msg);
                    sw.Flush();
                    sw.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// 配置日志类
        /// </summary>
        /// <param name="filename">文件名</param>
        /// <param name="msg">日志内容</param>
        /// <param name="isAppend">是否添加</param>
        public static bool writeLog(string filename, string msg, bool isAppend)
        {
            string filePath = Path.Combine(Config.LogPath, filename);

            StreamWriter sw = null;


            lock (LogLock)
            {
                // With isAppend false the file is truncated and ends up holding only this message.
                using (sw = new StreamWriter(filePath, isAppend))
                {
                    sw.WriteLine(msg);
                    sw.Flush();
                    sw.Close();
                }
            }
            return true;
        }
    }
}
