// Stand-in for the vendor's activation server (activation.vendor.example/activation/IsUnlockCodeOK.aspx),
// reached through http_proxy: an HTTP server on 127.0.0.1, on the port given on its command line, that
// answers every request with a refusal in the ActivationResponse XML that SerialNumberEntry parses. It
// never grants. Each request line is written to standard output.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ActivationServer
{
    public static class Program
    {
        /// <summary>
        /// SerialNumberEntry.ActivationErrorTypes.InvalidSerialNumber with its message to the user.
        /// </summary>
        private const string Refusal = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
            "<ActivationResponse>\r\n" +
            "  <ResultCode>-4</ResultCode>\r\n" +
            "  <ProductID>0</ProductID>\r\n" +
            "  <ResultMessage>The activation server did not accept this code. If you need assistance, please contact us at support@vendor.example</ResultMessage>\r\n" +
            "  <ResultLicenseData />\r\n" +
            "</ActivationResponse>";

        public static void Main(string[] Args)
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, int.Parse(Args[0]));
            Listener.Start();
            while (true)
            {
                TcpClient Client = Listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(delegate { Answer(Client); });
            }
        }

        private static void Answer(TcpClient Client)
        {
            using (Client)
            using (NetworkStream Stream = Client.GetStream())
            {
                StreamReader Reader = new StreamReader(Stream, Encoding.ASCII);
                string RequestLine = Reader.ReadLine();
                if (RequestLine == null) return;
                while (!string.IsNullOrEmpty(Reader.ReadLine())) { }
                Console.WriteLine(RequestLine);
                byte[] Body = Encoding.UTF8.GetBytes(Refusal);
                byte[] Head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + Body.Length + "\r\nConnection: close\r\n\r\n");
                Stream.Write(Head, 0, Head.Length);
                Stream.Write(Body, 0, Body.Length);
            }
        }
    }
}
