using System;

namespace Mail
{
    /// <summary>
    /// Fixed GUID so the interface keeps the same identity for COM callers across rebuilds.
    /// Changing it breaks hosts that are already registered.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("B622998C-4667-405a-8E9E-5AD5302B1471")]
    public interface MailAuto_Interface
    {

        /// <summary>
        /// Get version number
        /// </summary>
        [System.Runtime.InteropServices.DispId(1)]
        string Version();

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
        [System.Runtime.InteropServices.DispId(2)]
        Boolean Send(string strServer, string strUid, string strPwd, string strTo, string strTitle, string strContent, string strAttr = "", Int32 iPort = 25, Boolean useSsl = false );

        /// <summary>
        /// Connect mail server
        /// </summary>
        /// <param name="strServer">Mail server address</param>
        /// <param name="strUid">User name</param>
        /// <param name="strPwd">Mailbox password</param>
        /// <param name="strType">Agreement POP3，IMAP</param>
        /// <param name="iPort">POP3 port 110/995, IMAP port 143/993</param>
        /// <param name="useSsl">WhetherSSLEncryption (encryption defaults no)</param>
        [System.Runtime.InteropServices.DispId(3)]
        Int32 Connect(String strServer, String strUid, String strPwd, string strType = "pop3", Int32 iPort = 110 , Boolean useSsl = false );

        /// <summary>
        /// According tomailidGet the header method
        /// </summary>
        /// <param name="objMail">mailid</param> <param name="iMessageNumber">Message position counted from the latest (1 = latest)</param>
        String GetTitle(Int32 objMail, Int32 iMessageNumber = 1);

        /// <summary>
        /// According tomailidGet the sender's name
        /// </summary>
        /// <param name="iObjMail">mailid</param> <param name="iMessageNumber">Message position counted from the latest (1 = latest)</param>
        String GetName(Int32 iObjMail, Int32 iMessageNumber = 1);

        /// <summary>
        /// According tomailidGet the sender's mailbox
        /// </summary>
        /// <param name="iObjMail">mailid</param> <param name="iMessageNumber">Message position counted from the latest (1 = latest)</param>
        String GetAddress(Int32 iObjMail, Int32 iMessageNumber = 1);

        /// <summary>
        /// According tomailidGet the sending date
        /// </summary>
        /// <param name="iObjMail">mailid</param> <param name="iMessageNumber">Message position counted from the latest (1 = latest)</param>
        String GetDate(Int32 iObjMail, Int32 iMessageNumber = 1);

        /// <summary>
        /// According tomailidGet the body.
        /// </summary>
        /// <param name="iObjMail">mailid</param> <param name="iMessageNumber">Message position counted from the latest (1 = latest)</param>
        String GetContent(Int32 iObjMail, Int32 iMessageNumber = 1);

        /// <summary>
        /// According tomailidAccess to Attachments
        /// </summary>
        /// <param name="iObjMail">mailid</param> <param name="strAttPath">Folder the attachments are saved to</param> <param name="iMessageNumber">Message position counted from the latest (1 = latest)</param>
        Boolean SaveAttachment(Int32 iObjMail, String strAttPath, Int32 iMessageNumber = 1);

    }

}
