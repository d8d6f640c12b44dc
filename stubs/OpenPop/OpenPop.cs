// Stand-in for OpenPop.NET (not served by the registry): only the members that Mail.MailAuto calls,
// handing the work on to MailKit's Pop3Client and MimeKit. Message numbers are 1-based, as in OpenPop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace OpenPop.Pop3
{
    public class Pop3Client : IDisposable
    {
        readonly MailKit.Net.Pop3.Pop3Client client = new MailKit.Net.Pop3.Pop3Client();

        public void Connect(string hostname, int port, bool useSsl) => client.Connect(hostname, port, useSsl);

        public void Authenticate(string username, string password) => client.Authenticate(username, password);

        public int GetMessageCount() => client.Count;

        public Mime.Message GetMessage(int messageNumber) => new Mime.Message(client.GetMessage(messageNumber - 1));

        public void Dispose()
        {
            if (client.IsConnected)
                client.Disconnect(true);
            client.Dispose();
        }
    }
}

namespace OpenPop.Mime
{
    public class Message
    {
        readonly MimeMessage message;

        public Message(MimeMessage message)
        {
            this.message = message;
            Headers = new Header.MessageHeader(message);
        }

        public Header.MessageHeader Headers { get; }

        public MessagePart FindFirstPlainTextVersion() => Find(message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsPlain && !p.IsAttachment));

        public MessagePart FindFirstHtmlVersion() => Find(message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsHtml && !p.IsAttachment));

        public List<MessagePart> FindAllAttachments() => message.Attachments.OfType<MimePart>().Select(p => new MessagePart(p)).ToList();

        static MessagePart Find(MimePart part) => part == null ? null : new MessagePart(part);
    }

    public class MessagePart
    {
        readonly MimePart part;

        public MessagePart(MimePart part) { this.part = part; }

        public bool IsAttachment => part.IsAttachment;

        public string ContentId => part.ContentId;

        public string FileName => part.FileName;

        public string GetBodyAsText() => part is TextPart text ? text.Text : "";

        public void Save(FileInfo file)
        {
            using (var stream = file.Create())
                part.Content.DecodeTo(stream);
        }
    }
}

namespace OpenPop.Mime.Header
{
    public class MessageHeader
    {
        public MessageHeader(MimeMessage message)
        {
            Subject = message.Subject;
            Date = message.Headers[HeaderId.Date];
            From = new RfcMailAddress(message.From.Mailboxes.FirstOrDefault());
        }

        public string Subject { get; }

        /// <summary>The Date header as the message holds it.</summary>
        public string Date { get; }

        public RfcMailAddress From { get; }
    }

    public class RfcMailAddress
    {
        public RfcMailAddress(MailboxAddress mailbox)
        {
            Address = mailbox?.Address ?? "";
            DisplayName = mailbox?.Name ?? "";
            MailAddress = new System.Net.Mail.MailAddress(Address);
        }

        public string Address { get; }

        public string DisplayName { get; }

        public System.Net.Mail.MailAddress MailAddress { get; }
    }
}
