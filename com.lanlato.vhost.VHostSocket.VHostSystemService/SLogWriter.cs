/*
 * Static helpers that append text lines to log files whose relative names resolve against the
 * process's current directory, with daily names built from today's date. Every write takes the
 * same lock, so concurrent callers in this process write one at a time. Each call opens, writes
 * and closes the file.
 */
using System;
using System.Text;
using System.IO;



namespace  com.lanlato.vhost.VHostSocket.VHostSystemService
{
    public static class SLogWriter
    {
        /// <summary>
        /// There is one lock object for all overloads, so writes to different files also wait for
        /// each other.
        /// </summary>
        private static object LogLock = new object();
        public static void saveLog(string msg) {
            string message = "[" + DateTime.Now.ToString() + "]" + msg;
            writeLog("VHostSystemLog_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", message, true);
        }
        /// <summary>
        /// Builds a multi-line entry: the timestamped message, then indented StackTrace, TargetSite
        /// and Source lines. The entry is written in one call, so the block stays together under
        /// the lock.
        /// </summary>
        public static void saveLog(string msg, Exception ex) {
            StringBuilder sbmsg = new StringBuilder();
            sbmsg.Append("[" + DateTime.Now.ToString() + "]" + msg + Environment.NewLine);
            //得到具体的错误信息
            sbmsg.Append("        StackTrace:" + ex.StackTrace + Environment.NewLine);
            //得到错误方法
            sbmsg.Append("        TargetSite:" + ex.TargetSite.Name +Environment.NewLine);
            //得到错误原因
            sbmsg.Append("        Source:" + ex.Source);
            writeLog("VHostSystemLog_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", sbmsg.ToString(), true);
        }

        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="msg">写入内容</param>
        /// <param name="isError">是否为错误记录</param>
        /// <returns>true 成功 false 失败</returns>
        public static bool writeLog(string msg,bool isError) {
            // Chooses error_yyyy-MM-dd.txt or work_yyyy-MM-dd.txt from isError; unlike the other
            // overloads, this one adds the timestamp itself.
            string filename = string.Empty;
            if (isError)
            {
                filename = "error_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            }
            else
            {
                filename = "work_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            }
            lock (LogLock) {
                // Appending creates the file if it is absent. The using block disposes the writer
                // even if WriteLine throws.
                using (StreamWriter file = new StreamWriter(filename, true)) {                       
                    file.WriteLine("[" + DateTime.Now.ToString() + "]" + msg);
                    file.Flush();
                    file.Close();
                }
            }
            // Every path that finishes returns true; a failure surfaces as an exception instead of
            // false.
            return true;
        }

        /// <summary>
        /// Appends msg exactly as given, with no timestamp.
        /// </summary>
        public static bool writeLog(string filePath, string msg) {
            lock (LogLock) {
                using (StreamWriter file = new StreamWriter(filePath, true)) {
                    file.WriteLine( msg);
                    file.Flush();
                    file.Close();
                }
            }
            return true;
        }
        ///<summary>
        ///写文件
        ///</summary>
        ///<param name="filename">写入的路径</param>
        ///<param name="msg">写入内容</param>
        ///<param name="isAppend">是否追加</param>
        ///<returns>true 成功 false 失败</returns>
        public static bool writeLog(string filename, string msg,bool isAppend) {
            string fileName =filename;
            lock (LogLock) {
                // When isAppend is false, the file's content is replaced by this single line.
                using (StreamWriter file = new StreamWriter(fileName, isAppend)) {
                    file.WriteLine(msg);
                    file.Flush();
                    file.Close();
                }
            }            
            return true;
        }
    }
}
