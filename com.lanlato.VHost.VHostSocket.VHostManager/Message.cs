/*
 * Builds a URL-encoded form body from the message text and the MsgReceiver and MsgSendBy settings
 * in Config, then posts it in UTF-8 to a fixed endpoint and waits for the reply. Those settings
 * are not filled by LoadConfig, so a caller must assign them first. An unassigned one is sent as
 * an empty field.
 */
using System.Text;
using System.Net;
using System.IO;

namespace com.lanlato.VHost.VHostSocket.VHostManager
{
    /// <summary>
    /// 消息管理
    /// </summary>
    class Message
    {
      
        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="message">消息内容</param>
        private static void sendMessage(string message)
        {
            string title= string.Empty;
            string chrContent = message;
            string chrReceiver = Config.MsgReceiver;
            string chrSendBy = Config.MsgSendBy;
            string msgUrl = "http://messages.example/customer/leaveWord_check.php";

            StringBuilder parames = new StringBuilder();
            // The title is always empty, so it is appended without URL encoding.
            parames.Append("chrTitle=" + title);
            parames.Append("&chrContent=" + WebUtility.UrlEncode(chrContent) + "&chrReceiver=" + WebUtility.UrlEncode(chrReceiver) + "&chrSendBy=" + WebUtility.UrlEncode(chrSendBy));
            byte[] bt = System.Text.Encoding.GetEncoding("utf-8").GetBytes(parames.ToString());
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(msgUrl);
            request.Method = "Post";
            request.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must equal the byte count of the UTF-8 body. It is taken from bt, not
            // from the string length.
            request.ContentLength = bt.Length;


            // The reply is fetched and closed unread, so the caller gets no result from the
            // receiving side.
            using (Stream myStream = request.GetRequestStream())
            {
                myStream.Write(bt, 0, bt.Length);
            }
            // GetResponse throws a WebException on a failed request, so network and HTTP errors
            // reach the caller.
            request.GetResponse().Close();
        }
    }
}
