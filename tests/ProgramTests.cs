/*
 * Tests run Program.Main in-process with stdout and stderr captured, checking the exit code, the
 * printed text and the bytes that end up in the flash folder. The LAN tests share one fixture,
 * which starts InstrumentServer.exe under mono and waits until ports 5025 and 21 accept
 * connections before any test runs. The fixture's disposal closes the server's standard input and
 * waits for it to exit. Firmware files are 70000 random bytes in the temp folder, so each
 * comparison checks freshly written content.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests share fixed ports (5025, 21) and the simulated bench, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keysight.FirmwareUpdate.Tests
{
    /// <summary>
    /// Starts the instrument server from the test folder and stops it, with its FTP server, at the
    /// end.
    /// </summary>
    public sealed class InstrumentServerFixture : IDisposable
    {
        private readonly Process server;

        public InstrumentServerFixture()
        {
            // The executable path is quoted so mono receives it as one argument even if the folder
            // contains spaces.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstrumentServer.exe") + "\"");
            start.UseShellExecute = false;
            // Standard input is redirected so that Dispose can close it to stop the server.
            start.RedirectStandardInput = true;
            this.server = Process.Start(start);
            foreach (int port in new[] { 5025, 21 })
            {
                // Each port gets up to 101 connection attempts 100 ms apart. Once tries reaches
                // 100, the filter no longer matches, so the SocketException escapes and the
                // fixture constructor fails.
                for (int tries = 0; ; tries++)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", port).Close();
                        break;
                    }
                    catch (SocketException) when (tries < 100)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        public void Dispose()
        {
            this.server.StandardInput.Close();
            // The wait is bounded at 10 seconds, so a server that ignores the closed input does
            // not block the test run forever.
            this.server.WaitForExit(10000);
        }
    }

    public class ProgramTests
    {
        /// <summary>
        /// The VISA update is expected to store its image here as the serial number plus ".img",
        /// and LAN uploads keep their file name.
        /// </summary>
        private static readonly string flash = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flash");

        /// <summary>
        /// Runs Main and returns its exit code with what it printed on stdout and stderr.
        /// </summary>
        internal static Tuple<int, string, string> Run(params string[] args)
        {
            // The original writers are restored in finally, so output from later code is not
            // captured even if Main throws.
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            StringWriter output = new StringWriter(), error = new StringWriter();
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                return Tuple.Create(Program.Main(args), output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
        }

        internal static string Firmware(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            byte[] data = new byte[70000];
            new Random().NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void VisaUpdateFindsTheInstrumentAndSavesTheBlockQuietly()
        {
            string firmware = Firmware("visa-fw.bin");

            // With the trailing "true", a successful run must leave stdout empty.
            Tuple<int, string, string> result = Run("usb", "SN57000001", firmware, "true");

            Assert.Equal(0, result.Item1);
            Assert.Equal("", result.Item2);
            Assert.Equal(File.ReadAllBytes(firmware), File.ReadAllBytes(Path.Combine(flash, "SN57000001.img")));
        }

        [Fact]
        public void CommandLineMistakesAndFailuresEndWithAMessageAndExitCode1()
        {
            string firmware = Firmware("mistake-fw.bin");
            // Runs and messages are parallel arrays. For example, index 3 (SN99999999) must exit
            // with 1 and have "Unable to connect to SN99999999." on stderr.
            string[][] runs =
            {
                new[] { "usb", "SN57000001" },
                new[] { "serial", "COM1", firmware },
                new[] { "usb", "SN57000001", Path.Combine(Path.GetTempPath(), "missing.bin") },
                new[] { "usb", "SN99999999", firmware },
                new[] { "usb", "SN5700000", firmware },
                new[] { "lan", "127.0.0.1", firmware }
            };
            string[] messages = { "Usage", "serial", "missing.bin", "Unable to connect to SN99999999.", "Unable to connect to SN5700000.", "Unable to connect to 127.0.0.1 port 5025." };

            for (int i = 0; i < runs.Length; i++)
            {
                Tuple<int, string, string> result = Run(runs[i]);
                Assert.Equal(1, result.Item1);
                Assert.Contains(messages[i], result.Item3);
            }
        }
    }

    public class LanTests : IClassFixture<InstrumentServerFixture>
    {
        [Fact]
        public void LanUpdateSendsTheFileByFtp()
        {
            // The same check covers both lan and sockets. The firmware name comes from
            // connection[0], so the lan upload is expected at flash/lan-fw.bin.
            foreach (string[] connection in new[] { new[] { "lan", "127.0.0.1" }, new[] { "sockets", "localhost" } })
            {
                string firmware = ProgramTests.Firmware(connection[0] + "-fw.bin");

                Tuple<int, string, string> result = ProgramTests.Run(connection[0], connection[1], firmware);

                Assert.Equal(0, result.Item1);
                Assert.Contains("Simulated Instruments FG-2 (SN52000001)", result.Item2);
                string uploaded = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flash", connection[0] + "-fw.bin");
                Assert.Equal(File.ReadAllBytes(firmware), File.ReadAllBytes(uploaded));
            }
        }

        [Fact]
        public void StatusAndErrorQueueOverRawSocketAndVisaSocket()
        {
            IO io = new IO();
            io.Connect(new ConnectionInfo { Library = IOLibrary.Sockets, TCPIPPreference = TCPIPPreference.IP, IP = "127.0.0.1" });
            io.Write("BOGUS");
            // An unknown command sets status byte 4. After clearErrors returns true, the status
            // reads back as 0.
            Assert.Equal("4", io.QuerySTB());
            Assert.True(io.clearErrors());
            Assert.Equal("0", io.QuerySTB());
            io.Close();

            Instrument instrument = new Instrument();
            // A VISA raw-socket resource on port 5025 reaches the same server, and Connect returns
            // the model, FG-2.
            Assert.Equal("FG-2", instrument.Connect("TCPIP0::127.0.0.1::5025::SOCKET"));
            instrument.io.Write("BOGUS");
            Assert.Equal("4", instrument.io.QuerySTB());
            instrument.io.Close();
        }
    }
}
