/*
 * Downloads a URL to a local file and checks the result, and computes the MD5 hex digest of a
 * file. getFile deletes any existing destination file and copies the HTTP response into a new file
 * in 512-byte chunks. It then rejects the file if its size differs from the response
 * Content-Length or, when an expected hash is given, if the digest from getMD5code differs from
 * it. A rejected file is deleted and false is returned; an exception closes the open streams and
 * is rethrown to the caller.
 */
using System;
using System.Net;
using System.IO;
using System.Security.Cryptography;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    public class FileGetter
    {
        /// <summary>
        /// Returns true only when the download finished and passed both checks; argument errors
        /// throw before any file is touched.
        /// </summary>
        public static bool getFile(string downloadUrl, string desFilePath, string md5Code)
        {
            bool isSuccess = false;
            if (string.IsNullOrEmpty(desFilePath))
            {
                throw new Exception("Destination file path can not be null");
            }

            if (string.IsNullOrEmpty(downloadUrl))
            {
                throw new Exception("Source file path can not be null");
            }

            FileStream destFileStream = null;
            HttpWebRequest httpWebRequest = null;
            Stream stream = null;
            long fileLen = 0;
            // An existing file at the destination is removed even if the download later fails.
            if (File.Exists(desFilePath))
            {
                File.Delete(desFilePath);
            }

            try
            {
                httpWebRequest = (HttpWebRequest)WebRequest.Create(downloadUrl);
                stream = httpWebRequest.GetResponse().GetResponseStream();
                fileLen = httpWebRequest.GetResponse().ContentLength;
                destFileStream = new FileStream(desFilePath, FileMode.Create);
                // Copies until Read returns 0 at the end of the response; each Write uses the
                // count actually read, which can be less than 512.
                byte[] buffer = new byte[512];
                int offset = 0;
                offset = stream.Read(buffer, 0, 512);//读取字节流数据
                while (offset > 0)
                {
                    destFileStream.Write(buffer, 0, offset);//将网络传来的字节流写入文件

                    offset = stream.Read(buffer, 0, 512);//继续读取下一批字节流
                }
                // A length of -1 means the server sent none, so there is nothing to compare.
                if (fileLen != -1 && fileLen != destFileStream.Length)
                {
                    destFileStream.Close();
                    stream.Close();
                    File.Delete(desFilePath);
                    return false;
                }
                destFileStream.Close();
                stream.Close();
                // The hash check is skipped when md5Code is null or empty; otherwise the hex text
                // is compared ignoring case, so an expected "0aff..." matches the uppercase digest
                // "0AFF...".
                if (!string.IsNullOrEmpty(md5Code) && !getMD5code(desFilePath).Equals(md5Code, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(desFilePath);
                    return false;
                }
                isSuccess = true;
            }
            catch (Exception e)
            {
                // Either stream may still be null if the request or the file creation threw before
                // it was assigned.
                if (destFileStream != null)
                {
                    destFileStream.Close();
                }

                if (stream != null)
                {
                    stream.Close();
                }
                throw e;
            }
            return isSuccess;
        }

        /// <summary>
        /// 返回文件的MD5代码
        /// </summary>
        /// <param name="fileName">包含该文件的绝对路径</param>
        /// <returns>string型的MD5代码</returns>
        public static string getMD5code(string fileName)
        {
            try
            {
                FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                MD5CryptoServiceProvider md5Crypto = new MD5CryptoServiceProvider();
                byte[] md5Data = md5Crypto.ComputeHash(fileStream);
                fileStream.Close();
                // BitConverter gives "0A-FF" for the bytes 0x0A,0xFF; removing the dashes yields
                // "0AFF", so an MD5 digest becomes 32 uppercase hex characters.
                return BitConverter.ToString(md5Data).Replace("-", "");
            }
            catch (Exception e)
            {
                // On failure the exception text is returned in place of a digest, so the
                // comparison in getFile fails and the file is deleted.
                return e.ToString();
            }
        }
    }
}
