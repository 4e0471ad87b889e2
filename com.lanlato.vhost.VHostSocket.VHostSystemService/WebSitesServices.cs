/*
 * Runs a TCP server that reads one XML request per connection and dispatches it by reflection to a
 * method on a pooled WebSitesManager. It then sends back that method's XMLResponse, or an error
 * response with code 4000. Start binds port 7777 on all interfaces and loops, posting one
 * BeginAccept at a time. allDone releases each loop pass as soon as AcceptCallBack has finished
 * EndAccept. A daily timer compares the configured version with ver.xml at updateurl. When the
 * remote version is newer, it downloads and unpacks an archive, then runs a batch file that
 * restarts the service.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using System.Configuration;
using System.Threading;
using System.IO;  
using System.Xml;
using System.Reflection;
using System.Diagnostics;
using com.lanlato.VHost.VHostSocket.VHostManager;


namespace com.lanlato.vhost.VHostSocket.VHostSystemService
{
    public class WebSitesServices
    {
        private ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// Defaults to true so a console run echoes log lines; WebSiteServer sets it to false.
        /// </summary>
        private bool m_DEBUG = true;
        private Socket netListener = null;

        /// <summary>
        /// Handles one connection from start to end. It receives until the text contains
        /// &lt;/scp&gt; or the peer closes, then drops anything before &lt;?xml and checks cltrid
        /// and action. It invokes the manager method and, in finally, tries to send whatever
        /// response exists.
        /// </summary>
        private void AcceptCallBack(IAsyncResult ar) {
            Socket handle = null;
            WebSitesManager vnm = null;
            StringBuilder sb = new StringBuilder();
            XMLResponse responseData = null;
            Encoding encoding = new UTF8Encoding();
            try
            {
                // allDone is set in finally so Start can post the next BeginAccept right away,
                // even when EndAccept throws. Without it the Start loop would wait forever; with
                // it, connections are served in parallel on callback threads.
                try { handle = ((Socket)ar.AsyncState).EndAccept(ar); }
                finally { allDone.Set(); }
                // Receive throws after 10 seconds without data. That lands in the catch and
                // produces an error response.
                handle.ReceiveTimeout = 10000;
                handle.ReceiveBufferSize = 16384;
                //Client IP
                IPEndPoint ip = (IPEndPoint)handle.RemoteEndPoint;
                string ipStr = ip.Address.ToString();
                saveLog( ipStr + ":" + ip.Port.ToString() + " connected.");
                Config.ClientIP = ipStr;
                //读取 Socket 中的数据	
                byte[] recvBytes = new byte[2048];
                int recvValue = 0;
                // UTF-8, decoded across reads, so a character split between two reads stays whole.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                while (true)
                {
                    System.Threading.Thread.Sleep(10);
                    recvValue = handle.Receive(recvBytes);
                    // Zero bytes means the peer shut down its sending side, so whatever has been
                    // collected so far is processed.
                    if (recvValue <= 0) break;
                    char[] recvChars = new char[decoder.GetCharCount(recvBytes, 0, recvValue)];
                    sb.Append(recvChars, 0, decoder.GetChars(recvBytes, 0, recvValue, recvChars, 0));

                    // The whole buffer is rebuilt on each read to look for the closing </scp> tag.
                    // A request without that tag is read until the peer closes or the timeout
                    // fires.
                    if (sb.ToString().Trim().Contains("</scp>")) {
                        break;
                    }
                    recvBytes = new byte[2048];
                }
                string recvData = sb.ToString();
                saveLog("ReceiveData:"+recvData);
                if (recvData.Trim().Length == 0) {
                    throw new Exception("send no data!");
                }
                //Trim the 1th data
                int pos = recvData.IndexOf("<?xml");
                // pos > 0 drops leading text before the XML declaration. A declaration at 0, or
                // none at all (-1), leaves the text unchanged.
                if (pos > 0)
                {
                    recvData = recvData.Substring(pos);
                }

                XMLRequest request = new XMLRequest(recvData);
                // The response uses the request's encoding; if parsing fails first, the UTF-8
                // default from above stays in effect.
                encoding = request.XmlEncoding;
                saveLog("开始解析xml");
                if (request.getSecuElement("cltrid") == null)
                    throw new Exception("no cltrid data");
                if (string.IsNullOrEmpty(request.getCommandElement("action")))
                    throw new Exception("no action data");

                saveLog("Config.Debug:"+Config.Debug);
                String action = request.getCommandElement("action").Trim();
                // Example: action "Site:Create" splits into ["Site","Create"] and gives method
                // "sitecreate". An action without a colon leaves a single element, so
                // arrActions[1] throws and an error response is sent.
                String[] arrActions = action.Split(new char[] { ':'}, StringSplitOptions.RemoveEmptyEntries);
                String method = (arrActions[0]+arrActions[1]).ToLower();

                vnm = VHostManagerPool.getInstance();
                // GetMethod is case-sensitive and finds only public methods, so the handler must
                // be public and named in lowercase. The invoke below passes a single XMLRequest
                // and casts the result to XMLResponse.
                MethodInfo mi = vnm.GetType().GetMethod(method);
                if (mi == null) throw new Exception("can not find this method:" + method);
                // Exceptions thrown inside the handler arrive wrapped in
                // TargetInvocationException, so the logged message is the wrapper's, not the
                // handler's.
                responseData =(XMLResponse)mi.Invoke(vnm,new Object[]{request});
                responseData.Command = method;

            }
            catch (System.Exception e)
            {
                // Any failure, from a receive timeout to a missing method, becomes response code
                // 4000. Its text carries the error plus the file versions of three modules,
                // resolved against the current directory.
                saveLog("Error:" + sb.ToString() + "-" +  e.Message, e);
                StringBuilder info = new StringBuilder();
                info.Append("error:" + e.Message + Environment.NewLine);
                try {
                    info.Append("VHostSystemService Version[" + System.Diagnostics.FileVersionInfo.GetVersionInfo("VHostSystemService.exe").FileVersion + "]" + Environment.NewLine);
                    info.Append("VHostManager Version[" + System.Diagnostics.FileVersionInfo.GetVersionInfo("VHostManager.dll").FileVersion + "]" + Environment.NewLine);
                    info.Append("ServerManager Version[" + System.Diagnostics.FileVersionInfo.GetVersionInfo("ServerManager.dll").FileVersion + "]" + Environment.NewLine);

                } catch (Exception ex) {
                    // A missing module file only adds its error text; the error response is still
                    // built.
                    info.Append(ex.Message + Environment.NewLine);
                }

                responseData = new XMLResponse(4000,info.ToString());
                responseData.XmlEncoding = encoding;
                
            }
            finally {
                // Returning the manager in finally keeps the pool stocked on both the success path
                // and the error path.
                if (vnm != null) {
                    VHostManagerPool.putInstance(vnm);
                }
                // If EndAccept failed, handle is null and nothing is sent.
                if (handle != null && responseData!=null) {
                    try
                    {
                        responseData.XmlEncoding = encoding;
                        saveLog(responseData.toXmlString());
                        byte[] returnData = responseData.toBytes();
                        handle.Send(returnData);
                        IPEndPoint ipend = (IPEndPoint)handle.RemoteEndPoint;
                        saveLog("SendTo(debug3):" + ipend.Address.ToString() + ":" + ipend.Port.ToString());
                        handle.Shutdown(SocketShutdown.Both);
                        handle.Close();
                    }
                    catch (Exception e)
                    {                        
                        saveLog(e.Message);
                        handle.Close();
                    }
                }
            }
            saveLog("<END>");
        }
        /// <summary>
        /// 保存日记
        /// </summary>
        /// <param name="msg">日记内容</param>
        private void saveLog(string msg) {
            // Entries go to a daily WebSiteLog_yyyy-MM-dd.txt through LogWriter, and to the
            // console only while DEBUG is true.
            string message = "[" + DateTime.Now.ToString() + "]" + msg;
            LogWriter.writeLog("WebSiteLog_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", message, true);
            if (m_DEBUG) Console.WriteLine(msg);
        }
        private void saveLog(string msg, Exception ex)
        {
            StringBuilder sbmsg = new StringBuilder();
            sbmsg.Append("[" + DateTime.Now.ToString() + "]" + msg + Environment.NewLine);
            //得到具体的错误信息
            sbmsg.Append("        StackTrace:" + ex.StackTrace + Environment.NewLine);
            //得到错误方法
            sbmsg.Append("        TargetSite:" + ex.TargetSite.Name + Environment.NewLine);
            //得到错误原因
            sbmsg.Append("        Source:" + ex.Source);
            LogWriter.writeLog("WebSiteLog_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", sbmsg.ToString(), true);
            if (m_DEBUG) Console.WriteLine(sbmsg.ToString());
        }

        public bool DEBUG {
            get { return m_DEBUG; }
            set { m_DEBUG = value; }
        }
        /// <summary>
        /// 执行服务程序开启
        /// </summary>
        public void Start() {
            Config.LoadConfig();
            // The address and port are fixed here; "*.*.*.*" is the marker that selects
            // IPAddress.Any below.
            string listenIP = "*.*.*.*";
            string listenPort = "7777";
            IPEndPoint netEP = null;
            #region
            System.Timers.Timer timer;
            try
            {
                // The interval is 24*60*60*1000 = 86,400,000 ms, one day, so the first update
                // check comes a full day after Start, not at startup.
                timer = new System.Timers.Timer(24 * 60 * 60 * 1000);//执行间隔时间,1000为1秒钟
                timer.AutoReset = true;
                timer.Elapsed += new System.Timers.ElapsedEventHandler(timer1_Elapsed);
                timer.Enabled = true;
            }
            catch (Exception err)
            {
                saveLog("update error:" + err.ToString());
            }
            #endregion
            if( listenIP== "*.*.*.*" ){
                netEP = new IPEndPoint(IPAddress.Any,Convert.ToInt32(listenPort));
            } else {
                netEP = new IPEndPoint(IPAddress.Parse(listenIP),Convert.ToInt32(listenPort));
            }
            try
            {               
                netListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                netListener.Bind(netEP);
                netListener.Listen(10);
                saveLog("Start Listening on IP:" + listenIP + " Port:" + listenPort);
                // The loop ends only by an exception, for example after Stop closes and nulls
                // netListener. That exception is logged below and Start returns.
                while (true)
                {
                    allDone.Reset();
                    netListener.BeginAccept(new AsyncCallback(AcceptCallBack), netListener);
                    allDone.WaitOne();
                }
            }
            catch(Exception e)
            {
                saveLog("System failed:" + e.Message,e);
            }
        }

        //当服务运行的时候，每隔24小时就执行一次函数

        private void timer1_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            //check update
            if (checkupdate())
            {
                // Runs once a day on the timer and acts only when the remote version is newer than
                // the configured ver.
                update();
            }
        }

        /// <summary>
        /// Downloads downloadUrl to desFilePath in 512-byte chunks, deleting any existing file
        /// first. When a known Content-Length differs from the bytes written, it deletes the file
        /// and returns false; a length of -1 means unknown, so any size passes.
        /// </summary>
        public static bool getFile(string downloadUrl, string desFilePath)
        {
            if (string.IsNullOrEmpty(desFilePath)) throw new Exception("Destination file path can not be null");
            if (string.IsNullOrEmpty(downloadUrl)) throw new Exception("Source file path can not be null");
            FileStream fs = null;
            HttpWebRequest request = null;
            Stream s = null;
            System.Int64 ifilesize = 0;
            if (File.Exists(desFilePath))
            {
                File.Delete(desFilePath);
            }
            try
            {
                request = (HttpWebRequest)HttpWebRequest.Create(downloadUrl);
                s = request.GetResponse().GetResponseStream();
                ifilesize = request.GetResponse().ContentLength;
                fs = new FileStream(desFilePath, FileMode.Create);
                //Reading Stream 
                Byte[] data = new Byte[512];
                int recvBytes = 0;
                recvBytes = s.Read(data, 0, 512);
                while (recvBytes > 0)
                {
                    fs.Write(data, 0, recvBytes);
                    recvBytes = s.Read(data, 0, 512);
                }
                // Example: the header says 1000 bytes but only 900 arrive, so the partial file is
                // removed and false is returned.
                if (ifilesize != -1 && ifilesize != fs.Length)
                {
                    fs.Close();
                    s.Close();
                    File.Delete(desFilePath);
                    return false;
                }
                else
                {
                    fs.Close();
                    s.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (fs != null)
                    fs.Close();
                if (s != null)
                    s.Close();
                throw ex;
            }
            finally
            {
            }
        }

        /// <summary>
        /// 设置doupdate.bat文件将最新的程序解压到原程序执行目录下后运行原程序
        /// </summary>
        private void setbat()
        {
            // The executable's directory, found by cutting its full path at the last backslash.
            string path = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName.Remove(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName.LastIndexOf('\\'));
            if (File.Exists(path + "\\doupdate.bat"))
                File.Delete(path + "\\doupdate.bat");
            FileInfo file = new FileInfo(path + "\\doupdate.bat");
            using (System.IO.FileStream fs = file.OpenWrite())
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fs))
                {
                    // The file was just deleted, so seeking to the end starts at 0 and the batch
                    // holds only these three lines.
                    sw.BaseStream.Seek(0, System.IO.SeekOrigin.End);
                    // The batch stops the service, copies the extracted unrar folder over the
                    // install directory with xcopy, then starts the service again. The switches
                    // are /E for subfolders, /C to continue on errors, /K to keep attributes and
                    // /Y for no overwrite prompt.
                    sw.Write("net stop websiteserver \r\n");
                    sw.Write("C:\\WINDOWS\\system32\\xcopy.exe \"" + path + "\\unrar\" \"" + path + "\" /E /C /K /Y \r\n");
                    sw.Write("net start websiteserver \r\n");
                    sw.Flush();
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// 通过winrar来解压程序
        /// </summary>
        /// <param name="rarPath">压缩文件的路径</param>
        /// <param name="unRarPath">解压到指定的路径</param>
        public static bool unCompressRAR(string rarPath, string unRarPath)
        {
            int exitCode;
            try
            {
                // The archiver executable is expected in a subfolder next to the service
                // executable.
                string winRarPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName.Remove(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName.LastIndexOf('\\')) + "\\WinRAR\\WinRAR.exe";

                if (!System.IO.Directory.Exists(unRarPath))
                {
                    System.IO.Directory.CreateDirectory(unRarPath);
                }
                // "x" extracts with full paths and -y answers yes to every prompt; success is
                // judged only by exit code 0.
                string command = "x \"" + rarPath + "\" \"" + unRarPath + "\" -y";
                ProcessStartInfo processinfo = new ProcessStartInfo();
                processinfo.FileName = winRarPath;
                processinfo.Arguments = command;
                processinfo.WindowStyle = ProcessWindowStyle.Hidden;
                Process ecmd = new Process();
                ecmd.StartInfo = processinfo;
                ecmd.Start();
                ecmd.WaitForExit();
                exitCode = ecmd.ExitCode;
                ecmd.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return exitCode == 0;
        }

        /// <summary>
        /// 包括了doupdate.bat文件的调用和程序的重启等
        /// </summary>
        /// <param name="updateBat"></param>
        public static bool doUpdate(string updateBat)
        {
            //调用bat
            try
            {
                // Process.Start on a .bat path lets the shell run it. true means only that the
                // start succeeded, not that the update finished.
                Process.Start(updateBat); //重新执行程序;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The order is: download the archive, extract it to unrar, write doupdate.bat, launch it,
        /// then delete the archive. The returned flag reports only extraction success; the batch is
        /// launched even when extraction failed.
        /// </summary>
        public bool update()
        {
            bool flag = false;
            string updateurl = System.Configuration.ConfigurationManager.AppSettings["updateurl"].Trim();
            string rarurl = updateurl + "/WebSite(Socket).rar";
            string path = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName.Remove(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName.LastIndexOf('\\'));
            bool done1 = getFile(rarurl, path + "/WebSite(Socket).rar");
            if (done1)
            {                
                flag = unCompressRAR(path + "\\WebSite(Socket).rar", path + "\\unrar");
                setbat();
                string updateBat = path  + "\\doupdate.bat";
                // The batch stops this service, so this process may end while the lines after this
                // call are still running.
                doUpdate(updateBat);
                if (File.Exists(path + "/WebSite(Socket).rar"))
                {
                    File.Delete(path + "/WebSite(Socket).rar");
                }
            }
            return flag;
        }

        /// <summary>
        /// Compares the configured ver setting with the ver child of the last element under
        /// &lt;versions&gt; in ver.xml. With no children, the remote version stays 1.0.
        /// </summary>
        public bool checkupdate()
        {
            //读取配置文件
            string curver = System.Configuration.ConfigurationManager.AppSettings["ver"].Trim();
            Version currentver = new Version(curver);
            //读取检查新版本的地址
            string updateurl = System.Configuration.ConfigurationManager.AppSettings["updateurl"].Trim();
            WebClient client = new WebClient();
            string updateverurl = updateurl + "/ver.xml";
            string str = client.DownloadString(updateverurl);
            XmlDocument doc = new XmlDocument();
            // With no resolver, DTDs and external entities in the downloaded XML are not fetched.
            doc.XmlResolver = null;
            doc.LoadXml(str);
            XmlNode node = doc["versions"];
            string verstr = "1.0";
            // Each child overwrites verstr, so the last listed version is used, not the highest.
            foreach (XmlNode noded in node.ChildNodes)
            {
                verstr = noded["ver"].InnerText;
            }
            Version newver = new Version(verstr);
            saveLog("verint=" + newver + "   kicakverint=" + currentver + "\r\n");
            
            // System.Version compares part by part, so 1.10 is greater than 1.9 here, unlike a
            // string comparison.
            if (newver > currentver)
            {
                return true;
            }
            else
                return false;

        }

        /// <summary>
        /// 执行服务程序关闭
        /// </summary>
        public void Stop() {
            // Closing the listener makes a pending BeginAccept complete with an error, which ends
            // the Start loop.
            if (netListener != null) {
                netListener.Close();
                netListener = null;
            }
        }



        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
        }
    }
}
