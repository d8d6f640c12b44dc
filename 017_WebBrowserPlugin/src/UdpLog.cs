/*
 * Sends a string as one UTF-8 datagram to a fixed port on the loopback address, disposing the
 * client afterwards and ignoring send errors.
 */
using System;
using System.Data;
using System.Text;
using System.Net.Sockets;

namespace WebBrowserPlugin
{
    class UdpLog
    {
        public static void log(string str)
        {
            byte[] sendbuf = Encoding.UTF8.GetBytes(str);
            using UdpClient udpc = new UdpClient();

            try
            {
                udpc.Send(sendbuf, sendbuf.Length, "127.0.0.1", 9999);
            }
            catch (Exception)
            {
            }
        }
    }
}
