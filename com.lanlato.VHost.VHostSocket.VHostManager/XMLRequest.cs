/*
 * Parses a request document into three string maps keyed by element name, taken from the child
 * elements of the root's command, data and security elements. It also records the encoding named
 * in the XML declaration. Both constructors create the empty maps and then call initialize; the
 * stream one first reads the whole stream in the named encoding and logs it with password values
 * masked. Each getter looks up one map. Any parse failure is logged and rethrown as a plain
 * exception, so the constructor itself fails.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

namespace com.lanlato.VHost.VHostSocket.VHostManager
{
    /// <summary>
    /// XML对象解析类
    /// </summary>
    public class XMLRequest
    {
        /// <summary>
        /// Command节点
        /// </summary>
        private Dictionary<string, string> m_Command;
        /// <summary>
        /// Data节点
        /// </summary>
        private Dictionary<string, string> m_Data;
        /// <summary>
        /// Secrity节点
        /// </summary>
        private Dictionary<string, string> m_SecrityData;
        /// <summary>
        /// XML编码
        /// </summary>
        private Encoding m_xmlEncoding;
        
        /// <summary>
        /// 通过传入的字符串实例化XML解析类
        /// </summary>
        /// <param name="data">XML字符串</param>
        public XMLRequest(string data)
        {
            // The maps must exist before initialize, which only adds to them.
            m_Command = new Dictionary<string, string>();
            m_Data = new Dictionary<string, string>();
            m_SecrityData = new Dictionary<string, string>();
            m_xmlEncoding = null;
            this.initialize(data);
        }

        /// <summary>
        /// XML解析类
        /// </summary>
        /// <param name="stream">请求流</param>
        /// <param name="encodetype">编码格式</param>
        public XMLRequest(Stream stream,string encodetype)
        {
            m_Command = new Dictionary<string, string>();
            m_Data = new Dictionary<string, string>();
            m_SecrityData = new Dictionary<string, string>();
            m_xmlEncoding = null;

            // encodetype is looked up by name; an unknown name throws before anything is read or
            // logged.
            StreamReader readStream = new StreamReader(stream, System.Text.Encoding.GetEncoding(encodetype));

            string inputData = readStream.ReadToEnd();
            // Trimming matters here: LoadXml rejects an XML declaration that does not start at the
            // very first character.
            inputData = inputData.Trim();

            // Each PassWord element's content is masked before the text reaches the work log. The
            // lazy match masks two elements separately, and Singleline also masks a value that
            // spans lines.
            LogWriter.writeLog(System.Text.RegularExpressions.Regex.Replace(inputData, "<PassWord>.*?</PassWord>", "<PassWord>***</PassWord>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline), false);

            this.initialize(inputData);

        }
        /// <summary>
        /// 获取Command节点的值
        /// </summary>
        /// <param name="strkey">Command节点名称</param>
        /// <returns>Command节点值</returns>
        public string getCommandElement(string strkey)
        {
            if (m_Command.ContainsKey(strkey))
            {
                // Values are stored untrimmed and trimmed on each read; a missing key and an empty
                // element both give an empty string.
                return m_Command[strkey].Trim();
            }
            else
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// 获取Data节点的值
        /// </summary>
        /// <param name="strkey">Data节点名称</param>
        /// <returns>Data节点值</returns>
        public string getDataElement(string strkey)
        {
            if (m_Data.ContainsKey(strkey))
            {
                return m_Data[strkey].Trim();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取Security节点的值
        /// </summary>
        /// <param name="strkey">Security节点名称</param>
        /// <returns>Security节点值</returns>
        public string getSecuElement(string strkey)
        {
            if (m_SecrityData.ContainsKey(strkey))
            {
                return m_SecrityData[strkey].Trim();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 解析XML
        /// </summary>
        /// <param name="InputData">XML字符串</param>
        private void initialize(string InputData)
        {
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                // With no resolver, DTDs or external entities named in the input are not fetched.
                xmldoc.XmlResolver = null;

                xmldoc.LoadXml(InputData);

                XmlElement rootNode = xmldoc.DocumentElement;

                // Takes the first child element of the root named exactly command. The root's own
                // name is not checked, and a missing section just leaves its map empty.
                XmlElement commandNode = rootNode["command"];
                System.Collections.IEnumerator childenum = null;
                // Takes the quoted value of the declaration's encoding, so version="1.0"
                // encoding="GBK" gives GBK. With no declaration FirstChild is the root element,
                // its Value is null, and UTF-8 is used, as it is for a declaration without encoding.
                System.Text.RegularExpressions.MatchCollection declMatches = System.Text.RegularExpressions.Regex.Matches(xmldoc.FirstChild.Value ?? string.Empty, "encoding\\s*=\\s*[\"|']((.|\n)*?)[\"|']");
                string xmlEncode = declMatches.Count > 0 ? declMatches[0].Groups[1].Value : string.Empty;
                xmlEncode = System.Text.RegularExpressions.Regex.Replace(xmlEncode, "[\"|']", "");
                xmlEncode = string.IsNullOrEmpty(xmlEncode) ? "UTF-8" : xmlEncode;

                // An encoding name the platform does not know throws here, and the request then
                // fails as a parse error.
                m_xmlEncoding = Encoding.GetEncoding(xmlEncode);

                if (commandNode != null)
                {
                    childenum = commandNode.GetEnumerator();
                    while (childenum.MoveNext())
                    {

                        // Whitespace between elements is dropped on load, but any other
                        // non-element child, such as a comment or text, fails this cast and
                        // rejects the whole request.
                        XmlElement el = ((XmlElement)childenum.Current);
                        // Add throws on a repeated element name, so two children with the same
                        // name reject the request; InnerText joins the text of all descendants.
                        m_Command.Add(el.Name, el.InnerText);
                    }

                }

                XmlElement dataNode = rootNode["data"];
                if (dataNode != null)
                {
                    childenum = dataNode.GetEnumerator();
                    while (childenum.MoveNext())
                    {

                        XmlElement el = ((XmlElement)childenum.Current);
                        m_Data.Add(el.Name, el.InnerText);
                    }

                }

                XmlElement secryNode = rootNode["security"];
                if (secryNode != null)
                {
                    childenum = secryNode.GetEnumerator();
                    while (childenum.MoveNext())
                    {

                        XmlElement el = ((XmlElement)childenum.Current);
                        m_SecrityData.Add(el.Name, el.InnerText);
                    }

                }
            }
            catch (System.Exception ex)
            {
                // The cause goes to the work log, not the error file; callers only see the fixed
                // message below.
                LogWriter.writeLog("xml parse error:" + ex.Message, false);

                throw new System.Exception("xml parse error");
            }

        }

        /// <summary>
        /// XML编码
        /// </summary>
        public Encoding XmlEncoding
        {
            // Never null on a constructed instance, since initialize either sets it or throws.
            get { return m_xmlEncoding; }
        }

    }
}
