using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Runs the stand-in SMTP + POP3 server (stubs/MailServer) on loopback for one test class.</summary>
    public sealed class MailServerFixture : IDisposable
    {
        public readonly string Dir = ProgramRunner.NewWorkDir();
        public readonly int Smtp, Pop3;
        readonly Process server;

        public MailServerFixture()
        {
            Smtp = 21000 + new Random().Next(4000) * 2;
            Pop3 = Smtp + 1;
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "MailServer", "mailserver.py");
            server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --dir \"{Path.Combine(Dir, "box")}\" --smtp {Smtp} --pop3 {Pop3}") { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Pop3)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose() => server.Kill();
    }

    public class MailTests : IClassFixture<MailServerFixture>
    {
        const string User = "robot@example.test", Password = "secret";
        readonly MailServerFixture server;

        public MailTests(MailServerFixture server) { this.server = server; }

        string Attachment(string name)
        {
            string path = Path.Combine(server.Dir, name);
            File.WriteAllText(path, "content of " + name);
            return path;
        }

        [Fact]
        public void SendThenReadBackThroughPop3()
        {
            var mail = new Mail.MailAuto();
            Assert.True(mail.Send("127.0.0.1", User, Password, User, "one", "first body", Attachment("a.txt"), server.Smtp));
            Assert.True(mail.Send("127.0.0.1", User, Password, User, "two", "second body", $"[\"{Attachment("b.txt").Replace("\\", "\\\\")}\",\"{Attachment("c.txt").Replace("\\", "\\\\")}\"]", server.Smtp));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(server.Dir, "box")).Length);

            int handle = mail.Connect("127.0.0.1", User, Password, "pop3", server.Pop3);
            // Message 1 is the newest.
            Assert.Equal("two", mail.GetTitle(handle, 1));
            Assert.Equal("one", mail.GetTitle(handle, 2));
            Assert.Equal("second body", mail.GetContent(handle, 1).Trim());
            Assert.Equal(User, mail.GetAddress(handle, 2));
            Assert.Equal("robot", mail.GetName(handle, 2));
            Assert.False(string.IsNullOrEmpty(mail.GetDate(handle, 1)));

            string saved = Path.Combine(server.Dir, "saved");
            Assert.True(mail.SaveAttachment(handle, saved, 1));
            Assert.Equal("content of c.txt", File.ReadAllText(Path.Combine(saved, "c.txt")));
            Assert.True(File.Exists(Path.Combine(saved, "b.txt")));
            Assert.False(File.Exists(Path.Combine(saved, "a.txt")));

            var past = Assert.Throws<ArgumentException>(() => mail.GetTitle(handle, 3));
            Assert.Equal("error:MessageCount of the cross.", past.Message);
        }

        [Fact]
        public void WrongPasswordAndUnknownHandleAreRefused()
        {
            var mail = new Mail.MailAuto();
            var send = Assert.Throws<ArgumentException>(() => mail.Send("127.0.0.1", User, "wrong", User, "x", "y", "", server.Smtp));
            Assert.StartsWith("send failed.", send.Message);
            Assert.ThrowsAny<Exception>(() => mail.Connect("127.0.0.1", User, "wrong", "pop3", server.Pop3));
            Assert.Equal("error:pop3client null.", Assert.Throws<ArgumentException>(() => mail.GetTitle(12345, 1)).Message);
        }
    }
}
