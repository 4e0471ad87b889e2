/*
 * Runs a hidden rar.exe or unrar.exe to pack, extract and list archives, finding the program
 * through the Path value of a registry key. The constructor builds the process object once.
 * Compress, unCompress and Analyze each set its working directory and arguments, start it and then
 * close it. Paths go through QuoteArgument so each one stays a single command-line argument.
 * Compress and unCompress record the started process id, which IsBusy later looks up among running
 * processes, and Asynchronous decides whether they wait for the exit.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public class Comprocess
    {
        /// <summary>
        /// Shared by every operation; its StartInfo is overwritten before each start, so calls on
        /// one instance must not overlap.
        /// </summary>
        Process m_process = null;
        /// <summary>
        /// windows下RAR文件在系统中存在的路径
        /// </summary>
        string key_WinRAR;

        /// <summary>
        /// When true, Compress and unCompress return as soon as the process starts, so their true
        /// result means started, not finished.
        /// </summary>
        bool m_asynchronous;
        /// <summary>
        /// Id of the last process started by Compress or unCompress; stays 0 until one starts.
        /// </summary>
        int m_processId;

        /// <summary>
        /// Set inside CreateCompressProcess; it decides whether Analyze rebuilds rar.exe or
        /// unrar.exe.
        /// </summary>
        ComproessType m_type;

        public Comprocess(string key, ComproessType type)
        {
            // An empty or null key falls back to the App Paths entry for WinRAR.exe.
            key_WinRAR = !string.IsNullOrEmpty(key) ? key : @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WinRAR.exe";
            m_process = CreateCompressProcess( type );
        }



        /// <summary>
        /// 分析被压缩文件的大小和文件个数,需rar.exe支持
        /// </summary>
        /// <param name="path"></param>
        /// <param name="num"></param>
        /// <param name="srclen"></param>
        /// <param name="deslen"></param>
        /// <returns></returns>
        public bool Analyze(string path, out int dirnum, out int num, out long srclen, out long deslen)
        {
            // The out values are only set after this check, so a missing path throws instead of
            // returning false.
            if (!(File.Exists(path) || Directory.Exists(path)))
                throw new Exception("the Path no find !");
            num = 0;
            srclen = 0;
            deslen = 0;
            dirnum = 0;

            // m_process is not set to null anywhere in the shown code, so this branch runs only if
            // the constructor left it unset.
            if (m_process == null) m_process = this.CreateCompressProcess(m_type);

            try
            {
                m_process.StartInfo.WorkingDirectory = Path.GetDirectoryName(path);
                // "lt" is a technical listing; the working directory is the parent folder, so only
                // the bare name is passed.
                m_process.StartInfo.Arguments = "lt -- " + QuoteArgument(Path.GetFileName(path));

                // Output must be redirected, and UseShellExecute turned off, before Start, or
                // StandardOutput cannot be read.
                m_process.StartInfo.RedirectStandardOutput = true;
                m_process.StartInfo.UseShellExecute = false;
                m_process.Start();

                string result = string.Empty;
                StreamReader reader = m_process.StandardOutput;
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child process.
                result = reader.ReadToEnd();
                reader.Close();

                m_process.WaitForExit();
                m_process.Close();

                result = result.Trim();

                int filenum = 0;
                int direnum = 0;

                // The entry block lies between the first "---" that ends a line and the next
                // "---". For "X---\r\nA\r\n---Y", beginindex is 1, endindex is 9, and Substring(4,
                // 5) gives "\r\nA\r\n".
                int beginindex = result.IndexOf("---\r\n");
                int endindex = result.IndexOf("---", beginindex + 3);
                string[] filelist = result.Substring(beginindex + 3, endindex - beginindex - 3).Split('\n');
                foreach (string info in filelist)
                {
                    // Each line is counted once: one with ".A." counts as a file, otherwise one
                    // with ".D." counts as a directory, and any other line is ignored.
                    if (info.Contains(".A."))
                    { filenum++; continue; }
                    if (info.Contains(".D."))
                    { direnum++; continue; }
                }

                beginindex = result.LastIndexOf("---");
                // The text after the last "---" is split on spaces; its third and fourth tokens
                // are parsed as sizes, and a failed parse leaves 0.
                string[] end = result.Substring(beginindex).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (end.Length > 0)
                {
                    num = filenum;
                    dirnum = direnum;
                    long.TryParse(end[2].Trim(), out srclen);
                    long.TryParse(end[3].Trim(), out deslen);
                    return true;
                }

            }
            catch (Exception e)
            {
                // Any exception while running or parsing, such as too few tokens, gives false with
                // the counts possibly left at 0.
                return false;
            }

            return false;
        }

        /// <summary>
        /// 获得压缩后所占的文件大小
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public double BudgetSize(string path)
        {
            long srclen, deslen;
            int num;
            int dirnum = 0;

            if (!(File.Exists(path) || Directory.Exists(path)))
                throw new Exception("the Path no find !");
            Analyze(path, out dirnum, out num, out srclen, out deslen);
            // The result of Analyze is ignored, so a failed analysis returns 0.
            return deslen;
        }


        /// <summary>
        /// 压缩
        /// </summary>
        /// <param name="filepath">要压缩的文件所在的路径</param>
        /// <param name="rarfile">压缩文件的路径</param>
        /// <returns></returns>
        public bool Compress(string filepath, string rarfile)
        {
            bool isrt;
            if (!(File.Exists(filepath) || Directory.Exists(filepath)))
                throw new Exception("Can not find file: " + filepath);
            try
            {

                //注意下面两个属性的设置 
                m_process.StartInfo.WorkingDirectory = rarfile;//压缩后的文件生成的路径 
                // The archive name is the source name plus ".rar", relative to the working
                // directory, so it is created inside the rarfile folder. "-y" answers yes to
                // prompts, and "--" stops switch parsing so names starting with "-" stay names.
                m_process.StartInfo.Arguments = string.Format("a -y -- {0} {1}", QuoteArgument(Path.GetFileName(filepath) + ".rar"), QuoteArgument(filepath));//设置参数

                //执行操作 
                m_process.Start();

                m_processId = m_process.Id;
                if (!m_asynchronous)
                {
                    m_process.WaitForExit();
                }
                m_process.Close();
                isrt = true;
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Note: Can not unRar file {0} :[{1}]! ", filepath, e.Message));
            }
            return isrt;
        }

        public bool Compress(string pwd,string filepath, string rarfile)
        {
            bool isrt;
            if (!(File.Exists(filepath) || Directory.Exists(filepath)))
                throw new Exception("Can not find file: " + filepath);
            try
            {

                //注意下面两个属性的设置 
                m_process.StartInfo.WorkingDirectory = rarfile;//压缩后的文件生成的路径 
                // The password is quoted as one "-p" argument; "-m0" selects RAR's store method,
                // so files are added without compression.
                m_process.StartInfo.Arguments = string.Format("a {0} -y -m0 -- {1} {2}", QuoteArgument("-p" + pwd), QuoteArgument(Path.GetFileName(filepath) + ".rar"), QuoteArgument(filepath));//设置参数

                //执行操作 
                m_process.Start();
                m_processId = m_process.Id;
                if (!m_asynchronous)
                {
                    m_process.WaitForExit();
                }
                m_process.Close();
                isrt = true;
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Note: Can not unRar file {0} :[{1}]! ", filepath, e.ToString()));
            }
            return isrt;
        }

        /// <summary>
        /// 将参数加上引号作为单个命令行参数
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value ?? string.Empty)
            {
                if (ch == '\\') { backslashes++; continue; }
                // Backslashes are held until the next character: before a quote they are doubled
                // plus one, so a"b becomes "a\"b"; otherwise they are copied as they are.
                sb.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\". A null value gives "".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }



        /// <summary>
        /// 创建RAR.EXE的进程
        /// </summary>
        /// <returns>ProcessInfo</returns>
        private Process CreateCompressProcess( ComproessType type)
        {
            m_type = type;
            Process process = null;
            try
            {
                // Any type other than Comproess uses unrar.exe.
                string file = type.Equals(ComproessType.Comproess) ? "rar.exe" : "unrar.exe";

                RegistryKey key = Registry.LocalMachine.OpenSubKey(key_WinRAR);
                if (key == null)
                {
                    throw new Exception("Can not find " + key_WinRAR + " in this system!");
                }

                // The program folder comes from the key's "Path" value; a missing value yields
                // just "\" plus the file name.
                string path = Convert.ToString(key.GetValue("Path")) + "\\" + file;

                process = new Process();
                process.StartInfo = new ProcessStartInfo(path);
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                key.Close();
            }
            catch (Exception e)
            {
                // Every failure, including a missing key, is rethrown as one exception carrying
                // the inner details.
                throw new Exception("don't create CompressProcess !"+e.ToString());
            }
            return process;
        }

        /// <summary>
        /// Sums the byte lengths of all files at every depth; a missing directory gives 0.
        /// </summary>
        public double GetDirectoryFileSize(DirectoryInfo dir)
        {
            double dirSize = 0;
            if (dir.Exists)
            {
                FileInfo[] fis = dir.GetFiles();
                DirectoryInfo[] dirs = dir.GetDirectories();

                foreach (FileInfo fi in fis)
                {
                    dirSize += fi.Length;
                }

                foreach (DirectoryInfo dic in dirs)
                {
                    dirSize += GetDirectoryFileSize(dic);
                }
            }
            return dirSize;
        }

        public Process GetProcess(int Id)
        {
            // A missing id gives null instead of the exception GetProcessById would throw.
            foreach (Process p in Process.GetProcesses())
            {
                if (p.Id == Id)
                {
                    return p;
                }
            }
            return null;
        }


        bool isExistsWinRAR()
        {
            return !string.IsNullOrEmpty(Registry.LocalMachine.OpenSubKey(key_WinRAR).GetValue("").ToString());
        }

        /// <summary>
        /// 解压缩
        /// </summary>
        /// <param name="rarFile">压缩文件的路径</param>
        /// <param name="unRarPath">解压缩后存放文件的路径</param>
        /// <returns></returns>
        public bool unCompress(string rarFile, string unRarPath)
        {
            bool isrt;
            if (!(File.Exists(rarFile)))
                throw new Exception("Can not find file: " + rarFile);
            try
            {

                //注意下面两个属性的设置
                m_process.StartInfo.WorkingDirectory = Path.GetDirectoryName(rarFile);
                // "x" extracts with the archive's folder paths into unRarPath, and the archive is
                // named relative to its own folder.
                m_process.StartInfo.Arguments = string.Format("x -y -- {0} {1}", QuoteArgument(Path.GetFileName(rarFile)), QuoteArgument(unRarPath));

                //执行操作 
                m_process.Start();
                m_processId = m_process.Id;

                if (!m_asynchronous)
                {
                    m_process.WaitForExit();
                }
                m_process.Close();
                isrt = true;
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Note: Can not unRar file {0} :[{1}]! ", rarFile, e.Message));
            }
            return isrt;
        }

        public bool Asynchronous
        {
            get{
                return m_asynchronous;
            }
            set
            {
                m_asynchronous = value;
            }
        }

        public int ID
        {
            get
            {
                return m_processId;
            }
        }

        public bool IsBusy
        {
            get
            {
                // True while any running process has the recorded id, so it depends on Compress or
                // unCompress having run first.
                return !(GetProcess(m_processId) == null);
            }
        }

        public ComproessType Type
        {
            get
            {
                return m_type;
            }
        }
    }
}
