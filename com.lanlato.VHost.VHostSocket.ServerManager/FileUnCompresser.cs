/*
 * Extracts a RAR archive by reading the archiver's executable path from the machine's App Paths
 * registry key and running it as a hidden child process, then reports success from its exit code.
 * isExists must run first because it stores the opened key in the static field that unCompressRAR
 * reads and then closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public class FileUnCompresser 
    {
        /// <summary>
        /// Set by isExists and closed by unCompressRAR after the path is read; null when the key is
        /// absent.
        /// </summary>
        private static RegistryKey m_WinRARKey = null;
        static private bool isExists()
        {
            m_WinRARKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WinRAR.exe");
            // True only when the key exists and its default (unnamed) value holds a non-empty
            // path.
            return m_WinRARKey != null && !string.IsNullOrEmpty(Convert.ToString(m_WinRARKey.GetValue("")));
        }


        static public bool unCompressRAR(string rarPath, string unRarPath)
        {
            if (!isExists())
            {
                throw new Exception("Can not find WinRAR.exe in this system!");
            }
            int exitCode;
            try
            {
                string filePath = m_WinRARKey.GetValue("").ToString();
                m_WinRARKey.Close();
                // The target folder, with any missing parents, is created before the archiver
                // runs.
                if (!System.IO.Directory.Exists(unRarPath))
                {
                    System.IO.Directory.CreateDirectory(unRarPath);
                }
                // Both paths are wrapped in double quotes so spaces survive; -y keeps the hidden
                // process from waiting on a prompt no one can see.
                string Parameters = "x \"" + rarPath + "\" \"" + unRarPath + "\" -y";
                ProcessStartInfo StartInfo = new ProcessStartInfo();
                StartInfo.FileName = filePath;
                StartInfo.Arguments = Parameters;
                StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                Process p = new Process();
                p.StartInfo = StartInfo;
                p.Start();
                // Blocks until WinRAR exits; only its exit code 0 gives true.
                p.WaitForExit();
                exitCode = p.ExitCode;
                p.Close();
            }
            catch (Exception e)
            {
                throw e;
            }
            return exitCode == 0;
        }


    }


}
