/*
 * Collects a command name, a result code and message, and an optional named data section of
 * key/value pairs. It then writes them as one fixed XML layout: scp, then command, then response
 * with result and resData. The same layout is produced as a byte array, as a string, or into a
 * caller's stream. All three outputs use the encoding held in m_xmlencoding. Setters and
 * addResponseData must run before the output call, because the output reflects only the state at
 * that moment.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

namespace com.lanlato.VHost.VHostSocket.VHostManager
{
   /// <summary>
   /// XML数据封装类
   /// </summary>
    public class XMLResponse
    {
       /// <summary>
       /// Null until Command is set. The property is write-only, so this class never hands the
       /// value back.
       /// </summary>
       private string m_command; 
       /// <summary>
       /// Stays 0 when the parameterless constructor is used and ResultCode is never set.
       /// </summary>
       private int m_resultCode;
       private string m_resultMsg;
       /// <summary>
       /// An empty or blank name means the data section is skipped, which leaves resData empty.
       /// Otherwise it must be a valid XML element name, or WriteStartElement throws.
       /// </summary>
       private string m_resDataNode;

       /// <summary>
       /// Chooses the byte encoding of the writer. Through that StreamWriter, it also chooses the
       /// encoding named in the XML declaration.
       /// </summary>
       private System.Text.Encoding m_xmlencoding;
        
       /// <summary>
       /// 返回数据
       /// </summary>
       private Dictionary<string, string> m_ResponseData;

       /// <summary>
       /// 构造函数
       /// </summary>
       public XMLResponse()
       {
           // The parameterless form writes GB2312, while the code-and-message form writes UTF-8.
           m_resDataNode = string.Empty;
           // Encoding.GetEncoding throws here if the platform has no GB2312 code page, so this
           // constructor fails on such a runtime.
           m_xmlencoding = Encoding.GetEncoding("GB2312");
           m_ResponseData = new Dictionary<string, string>();

       }

       /// <summary>
       /// 构造函数
       /// </summary>
       /// <param name="ResultCode">结果编码</param>
       /// <param name="ResultMsg">结果提示</param>
       public XMLResponse(int ResultCode, string ResultMsg)
       {
           m_resDataNode = string.Empty;
           // Encoding.UTF8 carries a byte-order mark. A StreamWriter starting on a fresh
           // MemoryStream writes that mark first, so toBytes output begins with it.
           m_xmlencoding = Encoding.UTF8;
           m_ResponseData = new Dictionary<string, string>();

           m_resultCode = ResultCode;
           m_resultMsg = ResultMsg;
       }

      

       /// <summary>
       /// 设置需要返回的数据
       /// </summary>
       /// <param name="resDataNode">节点名称</param>
       /// <param name="resData">内容</param>
       public void addResponseData(string resDataNode, Dictionary<string, string> resData)
       {
           // Keeps a reference to the caller's dictionary rather than a copy, so entries added
           // after this call still appear in the output. A null dictionary with a non-empty node
           // name makes the foreach throw at output time.
           m_ResponseData = resData;
           m_resDataNode = resDataNode;
       }

       /// <summary>
       /// 转为字节
       /// </summary>
       /// <returns>转换为字节后的数据</returns>
       public byte[] toBytes()
       {
           MemoryStream outputStream = new MemoryStream();
           XmlWriterSettings wtsetting = new XmlWriterSettings();
           // When XmlWriter wraps a TextWriter, this setting is ignored and the StreamWriter's
           // encoding is used. Both are the same field here.
           wtsetting.Encoding = this.m_xmlencoding;
           wtsetting.Indent = true;
           wtsetting.IndentChars = "  ";
           wtsetting.OmitXmlDeclaration = false;
           // With NewLineHandling.None, line breaks inside values are written unchanged.
           wtsetting.NewLineHandling = NewLineHandling.None;
           
           // The XmlWriter encodes through a StreamWriter: writing to the stream itself, it flushes
           // the encoder at its close in a way that Mono's GB2312 encoder refuses ("Conversion buffer
           // overflow").
           using (XmlWriter xmlWt = XmlWriter.Create(new StreamWriter(outputStream, m_xmlencoding), wtsetting))
           {
               xmlWt.WriteStartElement("scp");//====自行定义的根节点

               //外层命令
               xmlWt.WriteStartElement("command");
               // A null command writes no text, which leaves an empty command element.
               xmlWt.WriteString(this.m_command);
               xmlWt.WriteEndElement();

               xmlWt.WriteStartElement("response");
               //响应头节点
               xmlWt.WriteStartElement("result");
               // The code is written as an attribute. For example, a code of 2000 gives
               // code="2000" on the result element.
               xmlWt.WriteAttributeString("code", this.m_resultCode.ToString());
               // The msg text is XML-escaped by the writer, so markup characters in it do not
               // break the document.
               xmlWt.WriteElementString("msg", this.m_resultMsg);
               xmlWt.WriteEndElement();

               xmlWt.WriteStartElement("resData");

               //响应节点
               if (m_resDataNode.Trim().Length > 0)
               {
                   xmlWt.WriteStartElement(m_resDataNode);

                   foreach (KeyValuePair<string, string> item in m_ResponseData)
                   {
                       // Keys become element names and must be valid XML names. Values are escaped
                       // as text.
                       xmlWt.WriteElementString(item.Key, item.Value);
                   }

                   xmlWt.WriteEndElement();
               }

               xmlWt.WriteEndElement();

               xmlWt.WriteEndElement();
               xmlWt.WriteEndElement();
               xmlWt.Flush();
               xmlWt.Close();
           }

           // The bytes are copied only after the writer is closed, because only then has all
           // buffered text reached the MemoryStream.
           byte[] buff = outputStream.ToArray();

           // CloseOutput keeps its default of false, so disposing the XmlWriter leaves the
           // MemoryStream open. It is closed here after its bytes are copied.
           outputStream.Flush();
           outputStream.Close();

           return buff;
       }

       /// <summary>
       /// 转为XML
       /// </summary>
       public string toXmlString()
       {
           MemoryStream outputStream = new MemoryStream();
           XmlWriterSettings wtsetting = new XmlWriterSettings();
           wtsetting.Encoding = this.m_xmlencoding;
           wtsetting.Indent = true;
           wtsetting.IndentChars = "  ";
           wtsetting.OmitXmlDeclaration = false;
           wtsetting.NewLineHandling = NewLineHandling.None;
           

           // Same layout and settings as toBytes, so both methods must be changed together to keep
           // their outputs alike.
           using (XmlWriter xmlWt = XmlWriter.Create(new StreamWriter(outputStream, m_xmlencoding), wtsetting))
           {
               xmlWt.WriteStartElement("scp");//====自行定义的根节点

               //外层命令
               xmlWt.WriteStartElement("command");
               // A null command writes no text, which leaves an empty command element.
               xmlWt.WriteString(this.m_command);
               xmlWt.WriteEndElement();

               xmlWt.WriteStartElement("response");
               //响应头节点
               xmlWt.WriteStartElement("result");
               xmlWt.WriteAttributeString("code", this.m_resultCode.ToString());
               xmlWt.WriteElementString("msg", this.m_resultMsg);
               xmlWt.WriteEndElement();

               xmlWt.WriteStartElement("resData");

               //响应节点
               
               if (m_resDataNode.Trim().Length > 0)
               {
                   xmlWt.WriteStartElement(m_resDataNode);

                   foreach (KeyValuePair<string, string> item in m_ResponseData)
                   {
                       xmlWt.WriteElementString(item.Key, item.Value);
                   }

                   xmlWt.WriteEndElement();
               }
               

               xmlWt.WriteEndElement();
               xmlWt.WriteEndElement();
               xmlWt.WriteEndElement();
           }

           // Decodes with the same encoding the writer used, so the string matches the bytes from
           // toBytes.
           return this.m_xmlencoding.GetString(outputStream.ToArray());
       }

       /// <summary>
       /// 写入看流当中
       /// </summary>
       public void writeToStream(Stream outputStream)
       {
           XmlWriterSettings wtsetting = new XmlWriterSettings();
           wtsetting.Encoding = m_xmlencoding;
           wtsetting.Indent = true;
           wtsetting.IndentChars = "  ";
           wtsetting.OmitXmlDeclaration = false;
           wtsetting.NewLineHandling = NewLineHandling.None;

           // CloseOutput stays false, so the caller's stream is still open after the using block.
           // The caller owns it and must close it.
           using (XmlWriter xmlWt = XmlWriter.Create(new StreamWriter(outputStream, m_xmlencoding), wtsetting))
           {
               xmlWt.WriteStartElement("scp");//====自行定义的根节点

               //外层命令
               xmlWt.WriteStartElement("command");
               // Same element order as toBytes and toXmlString, so a reader can parse all three
               // outputs the same way.
               xmlWt.WriteString(this.m_command);
               xmlWt.WriteEndElement();

               xmlWt.WriteStartElement("response");
               //响应头节点
               xmlWt.WriteStartElement("result");
               xmlWt.WriteAttributeString("code", this.m_resultCode.ToString());
               xmlWt.WriteElementString("msg", this.m_resultMsg);
               xmlWt.WriteEndElement();

               xmlWt.WriteStartElement("resData");

               //响应节点
               if (m_resDataNode.Trim().Length > 0)
               {
                   xmlWt.WriteStartElement(m_resDataNode);

                   foreach (KeyValuePair<string, string> item in m_ResponseData)
                   {
                       xmlWt.WriteElementString(item.Key, item.Value);
                   }

                   xmlWt.WriteEndElement();
               }
       
               xmlWt.WriteEndElement();
               xmlWt.WriteEndElement();
               xmlWt.WriteEndElement();
           }
       }

       /// <summary>
       /// xml编码
       /// </summary>
       public System.Text.Encoding XmlEncoding
       {
           get { return m_xmlencoding; }
           // Setting this before output changes both the bytes written and the charset named in
           // the declaration.
           set { m_xmlencoding = value; }
       }
       /// <summary>
       /// 命令名称
       /// </summary>
       public string Command
       {
           // Write-only. The value is read back only when one of the output methods writes it.
           set { m_command = value; }
       }
      
       /// <summary>
       /// 返回结果码
       /// </summary>
       public int ResultCode
       {
           // Write-only. Setting it replaces the code given to the constructor.
           set { m_resultCode = value; }
       }

       /// <summary>
       /// 返回结果描述
       /// </summary>
       public string ResultMsg
       {
           // Write-only. A null message writes an empty msg element.
           set { m_resultMsg = value; }
       }
       /// <summary>
       /// 返回数据
       /// </summary>
       public Dictionary<string, string> XmlData
       {
           // Returns the live dictionary, so changes made through it show up in the next output.
           // Those entries are written only if a data node name was set by addResponseData.
           get { return m_ResponseData; }
           set { m_ResponseData = value; }
       }
    }
}
