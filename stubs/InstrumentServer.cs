// Stand-in for the instruments on the LAN (devices): serves each TCPIP<n>::<host>::<port>::SOCKET
// line of instruments.txt as a raw SCPI socket, and the instrument's FTP server from Debian's
// python3-pyftpdlib on port 21 of that host, writing into the same flash/ folder. It runs until
// Enter, the end of its input or Ctrl+C, and stops FTP with it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace Keysight.FirmwareUpdate
{
    internal static class InstrumentServer
    {
        private static void Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string flash = Path.Combine(folder, "flash");
            Directory.CreateDirectory(flash);
            List<Process> ftpServers = new List<Process>();
            foreach (SimulatedInstrument instrument in SimulatedInstrument.Load(Path.Combine(folder, "instruments.txt")))
            {
                Match socket = Regex.Match(instrument.Resource, @"^TCPIP\d*::(.+)::(\d+)::SOCKET$", RegexOptions.IgnoreCase);
                if (!socket.Success)
                    continue;
                string host = socket.Groups[1].Value;
                TcpListener listener = new TcpListener(Dns.GetHostAddresses(host)[0], int.Parse(socket.Groups[2].Value));
                listener.Start();
                new Thread(() => Serve(listener, instrument)) { IsBackground = true }.Start();
                ProcessStartInfo ftp = new ProcessStartInfo("/usr/bin/python3", string.Format("-m pyftpdlib -i {0} -p 21 -w -d \"{1}\"", host, flash));
                ftp.UseShellExecute = false;
                ftpServers.Add(Process.Start(ftp));
                Console.WriteLine("{0} on {1}, FTP on port 21 into {2}", instrument.Resource, listener.LocalEndpoint, flash);
            }
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            foreach (Process ftp in ftpServers)
                ftp.Kill();
        }

        private static void Serve(TcpListener listener, SimulatedInstrument instrument)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Talk(client, instrument)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Feeds one connection's bytes to the instrument and sends each reply at once.
        /// </summary>
        private static void Talk(TcpClient client, SimulatedInstrument instrument)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[65536];
                int count;
                try
                {
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        instrument.Receive(buffer, count, reply => stream.Write(reply, 0, reply.Length));
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
