/*
 * Runs update and restore scripts, downloads and parses small XML descriptors for upgrade
 * information, and passes download and RAR-extraction requests on to FileGetter and
 * FileUnCompresser. getLocalVersion and getUnCompressNum each fetch a URL into a fixed file under
 * the web root and check its size against Content-Length. They then load the file into a DataSet
 * and read values from the first column of its first table. The two wrappers turn any exception
 * from the helper into a new Exception whose message holds the path or URL and the inner exception
 * text.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Data;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public class ServerUpgrade
    {

        /// <summary>
        /// Returns as soon as the process starts, without waiting for it to exit; false only when
        /// Process.Start throws.
        /// </summary>
        public static bool doRestore(String RestoreBat)
        {
            try
            {
                Process.Start(RestoreBat);
                return true;
            }
            catch (Exception E)
            {
                return false;
            }
        }

        /// <summary>
        /// Same contract as doRestore: true means the script was launched, not that the update
        /// succeeded.
        /// </summary>
        public static bool doUpdate(String updateBat)
        {
            try
            {
                Process.Start(updateBat);
                return true;
            }
            catch (Exception E)
            {
                return false;
            }
        }

        /// <summary>
        /// 加载补丁信息
        /// </summary>
        /// <param name="upgradePacketPath"></param>
        /// <returns></returns>
        public string getLocalVersion(string upgradePacketPath)
        {
            // The downloaded file is written to this fixed path, replacing any earlier copy
            // through FileMode.Create.
            string destinationFilePath = "C:\\Inetpub\\wwwroot\\system\\exe\\vhostversions.xml";
            string version = "Versions:";
            
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(upgradePacketPath);
                Stream stream = httpWebRequest.GetResponse().GetResponseStream();
                long fileLen = httpWebRequest.GetResponse().ContentLength;
                FileStream fileStream = new FileStream(destinationFilePath, FileMode.Create);
                byte[] buffer = new byte[512];
                int len = stream.Read(buffer, 0, 512);
                while (len > 0)
                {
                    fileStream.Write(buffer, 0, len);
                    len = stream.Read(buffer, 0, 512);
                }
                // A size mismatch deletes the file and returns an empty string instead of
                // throwing.
                if (fileLen != -1 && fileLen != fileStream.Length)
                {
                    fileStream.Close();
                    stream.Close();
                    File.Delete(destinationFilePath);
                    return "";
                }
                fileStream.Close();
                stream.Close();
                DataSet ds = new DataSet();
                ds.ReadXml(destinationFilePath);
                // Joins the first cell of each row of the first table, each followed by a
                // semicolon; rows "1.0" and "1.1" give "Versions:1.0;1.1;".
                for (int i = 0; ds!=null&& i < ds.Tables[0].Rows.Count; i++)
                {
                    version += ds.Tables[0].Rows[i][0].ToString()+";";
                }
            }
            catch (Exception e)
            {
                // Every failure, including network and XML errors, surfaces as this one message
                // without the inner exception.
                throw new Exception("getVersion failed");
            }
            
            return version;
        }



        //加载补丁信息
        public static String getUnCompressNum(String adress)
        {
            String destinationFilePath = "C:\\Inetpub\\wwwroot\\system\\exe\\config.xml";
            String uncompress = string.Empty;
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(adress);
                Stream stream = httpWebRequest.GetResponse().GetResponseStream();
                long fileLen = httpWebRequest.GetResponse().ContentLength;
                FileStream fileStream = new FileStream(destinationFilePath, FileMode.Create);
                byte[] buffer = new byte[512];
                int len = stream.Read(buffer, 0, 512);
                while (len > 0)
                {
                    fileStream.Write(buffer, 0, len);
                    len = stream.Read(buffer, 0, 512);
                }
                if (fileLen != -1 && fileLen != fileStream.Length)
                {
                    fileStream.Close();
                    stream.Close();
                    File.Delete(destinationFilePath);
                    return "";
                }
                fileStream.Close();
                stream.Close();
                DataSet ds = new DataSet();
                ds.ReadXml(destinationFilePath);
                // Only the first cell of the first row is used; a value "3" is returned as "3;".
                uncompress = ds.Tables[0].Rows[0][0].ToString() + ";";
            }
            catch (Exception e)
            {
                // Any failure yields the empty string, the same value a size mismatch returns.
                return uncompress;
            }
            return uncompress;
        }

        public static bool unCompressRAR(String rarFilePath,String unRarFilePath)
        {
            bool isUncompress = false;
            try
            {
                isUncompress = FileUnCompresser.unCompressRAR(rarFilePath, unRarFilePath);
            }
            catch (Exception e)
            {
                // The new message includes the archive path and the full text of the inner
                // exception.
                throw new Exception("UnCompress file " + rarFilePath + " failed!"+e.ToString());
            }
            return isUncompress;
        }

        public static bool getFile(string downloadURL, string destinationFilePath,string md5FileCode)
        {
            bool isDown = false;
            try
            {
                // A false result from FileGetter (size or MD5 mismatch) is returned as is; only
                // exceptions are rewrapped.
                isDown = FileGetter.getFile(downloadURL, destinationFilePath,md5FileCode);
            }
            catch(Exception e)
            {
                throw new Exception("Download file " + downloadURL + " failed!"+e.ToString()) ;
            }
            return isDown;
        }
    }
}
