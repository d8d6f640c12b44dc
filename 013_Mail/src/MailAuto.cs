/*
 * Wraps POP3 reading and SMTP sending behind a handle-based interface. Connect opens and logs in a
 * POP3 client, keeps it in a list field and returns the client's hash code as a handle. The Get*
 * and SaveAttachment methods look that client up again by the handle on each call. They take a
 * message position counted from the newest message, convert it to the server's 1-based number,
 * download the whole message and read one header, the body or the attachments from it. Send builds
 * a MimeKit message with optional file attachments and delivers it over a single short-lived SMTP
 * session. FetchAllMessages downloads a mailbox in its own POP3 session, separate from the handle
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using OpenPop.Pop3;
using OpenPop.Mime;
using MimeKit;
using MailKit.Net.Smtp;
using Path = System.IO.Path;

namespace Mail
{
    /// <summary>
    /// Clients opened by Connect stay in m_listPop3Client for as long as this object is alive, so
    /// the handles it returns keep working until then.
    /// </summary>
    public class MailAuto : MailAuto_Interface
    {
        /// <summary>
        /// Works apart from the handle list and returns messages newest first: with 3 messages on
        /// the server the list holds numbers 3, 2, 1 in that order. The using block disposes the
        /// client even when a download throws.
        /// </summary>
        public static List<Message> FetchAllMessages(string hostname, int port, bool useSsl, string username, string password)
        {
            // The client disconnects from the server when being disposed
            using (Pop3Client client = new Pop3Client())
            {
                // Connect to the server
                client.Connect(hostname, port, useSsl);

                // Authenticate ourselves towards the server
                client.Authenticate(username, password);

                // Get the number of messages in the inbox
                int messageCount = client.GetMessageCount();

                // We want to download all messages
                List<Message> allMessages = new List<Message>(messageCount);

                // Messages are numbered in the interval: [1, messageCount]
                // Ergo: message numbers are 1-based.
                // Most servers give the latest message the highest number
                for (int i = messageCount; i > 0; i--)
                {
                    allMessages.Add(client.GetMessage(i));
                }
                return allMessages;
            }
        }

        /// <summary>
        /// Resolves a handle from Connect by comparing it with each stored client's GetHashCode and
        /// returns the first match. It returns null when the list is empty or nothing matches, and
        /// every caller turns null into the pop3client null error.
        /// </summary>
        private OpenPop.Pop3.Pop3Client GetCurPop3Client(int iPop3Handle)
        {
            // The empty-list test is only a shortcut; the loop below would also end with null for
            // an empty list.
            if (m_listPop3Client != null && m_listPop3Client.Count == 0)
            {
                return null;
            }

            OpenPop.Pop3.Pop3Client objCurPop3Client = null;

            foreach (OpenPop.Pop3.Pop3Client item in m_listPop3Client)
            {
                if (iPop3Handle == item.GetHashCode())
                {
                    objCurPop3Client = item;
                    break;
                }
            }

            return objCurPop3Client;
        }
        
        /// <summary>
        /// Filled by RecvPop3. Only a failed connect or login removes an entry, so the list grows
        /// by one for each successful pop3 Connect.
        /// </summary>
        private List<OpenPop.Pop3.Pop3Client> m_listPop3Client = new List<OpenPop.Pop3.Pop3Client>();

        /// <summary>
        /// Adds the client to the list before connecting; a client whose connect or login throws is
        /// taken out of the list and disposed. A connected client is never removed or disposed
        /// here, so its session stays open while this object lives.
        /// </summary>
        private int RecvPop3(string strServer , int iPort, string strUid, string strPwd,bool useSsl)
        {
            OpenPop.Pop3.Pop3Client objPop3 = new OpenPop.Pop3.Pop3Client();

            m_listPop3Client.Add(objPop3);

            try
            {
                objPop3.Connect(strServer, iPort, useSsl);
                objPop3.Authenticate(strUid, strPwd);
            }
            catch (Exception)
            {
                m_listPop3Client.Remove(objPop3);
                objPop3.Dispose();
                throw;
            }
            
            // The hash code doubles as the handle that GetCurPop3Client matches against on later
            // calls.
            return objPop3.GetHashCode();

        }

        public string Version()
        {
            return "1.0.0.1";
        }

        /// <summary>
        /// Builds the save path for one attachment inside strAttPath and throws rather than return
        /// a path outside it. Only the last segment of the name is kept. With strAttPath C:\att and
        /// name ..\x.txt the result is C:\att\x.txt, while a name of .. resolves to C:\ and fails
        /// the prefix check.
        /// </summary>
        private static string GetAttachmentPath(string strAttPath, string strFileName)
        {
            // Trimming and then re-adding one separator leaves the base with exactly one trailing
            // separator, so the StartsWith test cannot accept a sibling folder such as C:\attic
            // for base C:\att.
            string strBase = Path.GetFullPath(strAttPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A null name becomes empty here and is rejected by the check below.
            string strName = Path.GetFileName(strFileName ?? "");
            string strFull = Path.GetFullPath(Path.Combine(strBase, strName));
            // The length test catches a result that resolves to the base folder itself instead of
            // a file inside it.
            if (strName == "" || !strFull.StartsWith(strBase, StringComparison.OrdinalIgnoreCase) || strFull.Length <= strBase.Length)
            {
                throw new ArgumentException("error:attachment file name invalid.");
            }
            return strFull;
        }

        /// <summary>
        /// Send the mail method
        /// </summary>
        /// <param name="strServer">Mail server address</param>
        /// <param name="strUid">User name</param>
        /// <param name="strPwd">Mailbox password</param>
        /// <param name="strTo">Recipient mailbox address</param>
        /// <param name="strTitle">Mail title</param>
        /// <param name="strContent">Body</param>
        /// <param name="strAttr">Attachments path + file name. If there are multiple attachments, pass json</param>
        /// <param name="iPort">25（Port）</param> <param name="useSsl">Flag if SSL encryption should be enabled.</param>
        public bool Send(string strServer, string strUid, string strPwd, string strTo, string strTitle, string strContent, string strAttr = "", int iPort = 25, bool useSsl = false)
        {
            if (strServer == "" || strUid == "" || strPwd == "" || strTo == "")
            {
                throw new ArgumentException("error:parameter empty.");
            }

            MimeMessage objMimeMessage = new MimeMessage();
            // strUid serves both as the login name and as the From address, so it must parse as a
            // mailbox address.
            MailboxAddress objMemberFrom = MailboxAddress.Parse(strUid);
            objMimeMessage.From.Add(objMemberFrom);

            MailboxAddress objMemberTo = MailboxAddress.Parse(strTo);
            objMimeMessage.To.Add(objMemberTo);

            objMimeMessage.Subject = strTitle;

            BodyBuilder objBodyBuilder = new BodyBuilder();
            objBodyBuilder.TextBody = strContent;

            if (strAttr != "")
            {
                List<string> strAttrList = new List<string>();
                // A value starting with [ is read as a JSON array of path strings, for example
                // ["a.txt","b.pdf"]; any other value is taken as one path.
                if (!strAttr.StartsWith("["))
                {
                    strAttrList.Add(strAttr);

                }
                else
                {
                    strAttrList = Newtonsoft.Json.Linq.JArray.Parse(strAttr).ToObject<List<string>>();
                }

                // Adding by path loads the file. A missing or unreadable file therefore throws
                // before the try below and reaches the caller without being wrapped.
                foreach (string itemAttr in strAttrList)
                {
                    // Pass the path and filename of the attachment
                  
                    objBodyBuilder.Attachments.Add(itemAttr);
                }

            }

            // Switches each attachment's filename parameter to RFC 2047 encoded-word form, so
            // non-ASCII file names are written that way in the Content-Disposition header.
            for (int i = 0; i < objBodyBuilder.Attachments.Count; ++i) {
                // Encode attachment file names using RFC 2047
                MimeKit.Parameter param;
                if (objBodyBuilder.Attachments[i].ContentDisposition.Parameters.TryGetValue("filename", out param)) {
                    param.EncodingMethod = MimeKit.ParameterEncodingMethod.Rfc2047;
                }
            }

            objMimeMessage.Body = objBodyBuilder.ToMessageBody();
            using (MailKit.Net.Smtp.SmtpClient objSmtpClient = new SmtpClient())
            {
                try
                {
                    // The callback accepts the server certificate only when SslPolicyErrors
                    // reports no error at all.
                    objSmtpClient.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((sender, cert, chain, error) =>
                    {
                        return error == System.Net.Security.SslPolicyErrors.None;
                    });
                    // With MailKit's bool overload, true wraps the connection in SSL right away,
                    // and false lets MailKit upgrade with STARTTLS when the server offers it.
                    objSmtpClient.Connect(strServer, iPort, useSsl);
                    objSmtpClient.Authenticate(strUid, strPwd);
                    objSmtpClient.Send(objMimeMessage);
                    objSmtpClient.Disconnect(true);
                    // The method returns true on success and throws on every failure, so callers
                    // never see false.
                    return true;
                }
                catch (Exception ex)
                {
                    // Failures during connect, login or send are rethrown as ArgumentException
                    // carrying only the inner message; errors from building the message above are
                    // not wrapped this way.
                    throw new ArgumentException("send failed. Exception message: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Connect mail server
        /// </summary>
        /// <param name="strServer">Mail server address</param>
        /// <param name="strUid">User name</param>
        /// <param name="strPwd">Mailbox password</param>
        /// <param name="strType">Agreement POP3，IMAP</param>
        /// <param name="iPort">POP3 port 110/995, IMAP port 143/993</param>
        /// <param name="useSsl">WhetherSSLEncryption (encryption defaults no)</param>

        public int Connect(string strServer, string strUid, string strPwd, string strType = "pop3", int iPort = 110, bool useSsl = false)
        {
            // Stays 0 for imap and for any unrecognized type, because only the pop3 branch opens a
            // client.
            int iObjMail = 0;

            // ToLower makes the match case-insensitive, so POP3 and Pop3 both reach the pop3
            // branch.
            switch (strType.ToLower())
            {
                case "pop3":
                    {
                        iObjMail = RecvPop3(strServer,iPort,strUid, strPwd, useSsl);
                        break;
                    }
                case "imap":
                    {
                        break;
                    }
                default:
                    break;

            }

            return iObjMail;
        }


        /// <summary>
        /// Checks the handle and position, maps the position to the server's numbering, and
        /// downloads the whole message to read its Subject header. The readers below repeat the
        /// same checks and mapping.
        /// </summary>
        public string GetTitle(int iObjMail, int iMessageNumber = 1)
        {
            OpenPop.Pop3.Pop3Client objCurPop3Client = GetCurPop3Client(iObjMail);

            if (objCurPop3Client == null)
            {
                throw new ArgumentException("error:pop3client null.");
            }

            if (iMessageNumber < 1)
            {
                throw new ArgumentException("error:iMessageNumber can't be less than 1.");
            }

            // Positions above the server's message count are rejected, so the mapped number below
            // always stays within 1 to count.
            if (iMessageNumber > objCurPop3Client.GetMessageCount())
            {
                throw new ArgumentException("error:MessageCount of the cross.");
            }

            // Position 1 is the newest message. With 5 messages on the server, position 1 becomes
            // number 5 and position 5 becomes number 1.
            iMessageNumber = objCurPop3Client.GetMessageCount() - iMessageNumber + 1;

            return objCurPop3Client.GetMessage(iMessageNumber).Headers.Subject;
        }
        
        public string GetName(int iObjMail, int iMessageNumber = 1)
        {
            OpenPop.Pop3.Pop3Client objCurPop3Client = GetCurPop3Client(iObjMail);

            if (objCurPop3Client == null)
            {
                throw new ArgumentException("error:pop3client null.");
            }

            if (iMessageNumber < 1)
            {
                throw new ArgumentException("error:iMessageNumber can't be less than 1.");
            }

            if (iMessageNumber > objCurPop3Client.GetMessageCount())
            {
                throw new ArgumentException("error:MessageCount of the cross.");
            }

            iMessageNumber = objCurPop3Client.GetMessageCount() - iMessageNumber + 1;

            var message = objCurPop3Client.GetMessage(iMessageNumber);

            string strName = "";
            // When the From header has no display name, the user part of the address before the @
            // is returned instead.
            if (message.Headers.From.DisplayName != "")
            {
                strName = message.Headers.From.DisplayName;
            }
            else
            {
                strName = message.Headers.From.MailAddress.User;
            }

            return strName;      

        }
        
        public string GetAddress(int iObjMail, int iMessageNumber = 1)
        {
            OpenPop.Pop3.Pop3Client objCurPop3Client = GetCurPop3Client(iObjMail);

            if (objCurPop3Client == null)
            {
                throw new ArgumentException("error:pop3client null.");
            }

            if (iMessageNumber < 1)
            {
                throw new ArgumentException("error:iMessageNumber can't be less than 1.");
            }

            if (iMessageNumber > objCurPop3Client.GetMessageCount())
            {
                throw new ArgumentException("error:MessageCount of the cross.");
            }

            iMessageNumber = objCurPop3Client.GetMessageCount() - iMessageNumber + 1;

            return objCurPop3Client.GetMessage(iMessageNumber).Headers.From.Address;

        }
        
        public string GetDate(int iObjMail, int iMessageNumber = 1)
        {
            OpenPop.Pop3.Pop3Client objCurPop3Client = GetCurPop3Client(iObjMail);

            if (objCurPop3Client == null)
            {
                throw new ArgumentException("error:pop3client null.");
            }

            if (iMessageNumber < 1)
            {
                throw new ArgumentException("error:iMessageNumber can't be less than 1.");
            }

            if (iMessageNumber > objCurPop3Client.GetMessageCount())
            {
                throw new ArgumentException("error:MessageCount of the cross.");
            }

            iMessageNumber = objCurPop3Client.GetMessageCount() - iMessageNumber + 1;

            // Headers.Date is returned as the header's text and is not parsed into a date value.
            return objCurPop3Client.GetMessage(iMessageNumber).Headers.Date;

        }
       
        public string GetContent(int iObjMail, int iMessageNumber = 1)
        {
            OpenPop.Pop3.Pop3Client objCurPop3Client = GetCurPop3Client(iObjMail);

            if (objCurPop3Client == null)
            {
                throw new ArgumentException("error:pop3client null.");
            }

            if (iMessageNumber < 1)
            {
                throw new ArgumentException("error:iMessageNumber can't be less than 1.");
            }

            if (iMessageNumber > objCurPop3Client.GetMessageCount())
            {
                throw new ArgumentException("error:MessageCount of the cross.");
            }

            iMessageNumber = objCurPop3Client.GetMessageCount() - iMessageNumber + 1;

            var message = objCurPop3Client.GetMessage(iMessageNumber);

            // Plain text is preferred over HTML when a message has both, and a message with
            // neither yields an empty string.
            var plainTextPart = message.FindFirstPlainTextVersion();
            if (plainTextPart != null)
            {
                return plainTextPart.GetBodyAsText();
            }


            var htmlPart = message.FindFirstHtmlVersion();
            if (htmlPart != null)
            {
                return htmlPart.GetBodyAsText();
            }

            return "";

        }

        /// <summary>
        /// Downloads one message and writes each of its real attachments into strAttPath, creating
        /// the folder first when it is missing. An existing file with the same name is replaced.
        /// </summary>
        public bool SaveAttachment(int iObjMail, string strAttPath, int iMessageNumber = 1)
        {
            OpenPop.Pop3.Pop3Client objCurPop3Client = GetCurPop3Client(iObjMail);

            if (objCurPop3Client == null)
            {
                throw new ArgumentException("error:pop3client null.");
            }

            if (iMessageNumber < 1)
            {
                throw new ArgumentException("error:iMessageNumber can't be less than 1.");
            }

            if (strAttPath == "")
            {
                throw new ArgumentException("error:AttPath empty.");
            }

            if (iMessageNumber > objCurPop3Client.GetMessageCount())
            {
                throw new ArgumentException("error:MessageCount of the cross.");
            }

            iMessageNumber = objCurPop3Client.GetMessageCount() - iMessageNumber + 1;

            var message = objCurPop3Client.GetMessage(iMessageNumber);

            if (!Directory.Exists(strAttPath))
            {
                // 文件夹不存在则创建
                Directory.CreateDirectory(strAttPath);
            }

            // Every part found here passes the IsAttachment and Content-ID filter below before
            // anything is written.
            var attachments = message.FindAllAttachments();

            foreach (var attachment in attachments)
            {
                // If it's an attachment, Save to a file
                if (!attachment.IsAttachment || !string.IsNullOrEmpty(attachment.ContentId))
                {
                    // not an attachment
                    // could be images or html mails
                    // shown when email displayed, so not an attachment nescesarily
                    continue;
                }

                try
                {
                    // GetAttachmentPath keeps only the file-name part and throws for names that
                    // would leave the folder. That error is wrapped below in the same way as a
                    // write failure.
                    FileInfo fileInfo = new FileInfo(GetAttachmentPath(strAttPath, attachment.FileName));
                    // The old file is deleted first, so the saved file holds only the new
                    // attachment's bytes.
                    if (fileInfo.Exists == true)
                    {
                        fileInfo.Delete();
                    }

                    attachment.Save(fileInfo);
                }
                catch (System.Exception ex)
                {
                    // The first failure stops the loop. Attachments saved before it stay on disk,
                    // and the method does not return true in that case.
                    throw new ArgumentException("Attachment saving failed. Exception message: " + ex.Message);
                }

            }

            // Also returned when the message has no attachments to save.
            return true;
        }

    }
}
