using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Keysight.FirmwareUpdate.Tests
{
    public class InstrumentTests
    {
        [Fact]
        public void VisaConnectIdentifiesAndEntersTheBootLoaderByCommand()
        {
            Instrument instrument = new Instrument();
            // Connect returns the model. The company, serial and firmware revision are expected to
            // come from that resource's identity line in instruments.txt.
            Assert.Equal("DMM-1", instrument.Connect("USB0::0x1234::0x0001::SN57000001::INSTR"));
            Assert.Equal("Simulated Instruments", instrument.company);
            Assert.Equal("SN57000001", instrument.serial);
            Assert.Equal("1.02", instrument.fwRev);

            bool manual = false;
            // The test expects entry by command for this resource, so manual stays false.
            Assert.True(instrument.MoveToBootLoaderForupdate("USB0::0x1234::0x0001::SN57000001::INSTR", ref manual, false));
            Assert.False(manual);
            instrument.io.Close();
        }

        [Fact]
        public async Task ShortIdentityThrowsAndSkipsTheBootLoaderAndNeverConnectedFails()
        {
            // Port 5025 is where the test expects Connect to reach an address given without a
            // port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 5025);
            listener.Start();
            // Plays an instrument that answers *IDN? with two fields, on each of two connections.
            Task peer = Task.Run(() =>
            {
                // Two connections are served: one for Connect and one for
                // MoveToBootLoaderForupdate. Each reads one line and answers "Acme,X1", which has
                // two fields.
                for (int i = 0; i < 2; i++)
                {
                    NetworkStream stream = listener.AcceptTcpClient().GetStream();
                    new StreamReader(stream).ReadLine();
                    stream.Write(Encoding.ASCII.GetBytes("Acme,X1\n"), 0, 8);
                }
            });
            try
            {
                Instrument instrument = new Instrument();
                // An identity with only two fields fails identification, and Connect throws.
                Exception error = Assert.Throws<Exception>(() => instrument.Connect(TCPIPPreference.IP, "127.0.0.1"));
                Assert.Equal("Invalid identification string returned from instrument", error.Message);

                bool manual = false;
                // Despite the short identity, entering the boot loader is expected to succeed by
                // command.
                Assert.True(instrument.MoveToBootLoaderForupdate("127.0.0.1", ref manual, false));
                Assert.False(manual);
                // WhenAny against a 5-second delay asserts that the peer task finished, which
                // means both connections were made.
                Assert.Same(peer, await Task.WhenAny(peer, Task.Delay(5000)));
            }
            finally
            {
                listener.Stop();
            }

            bool neverConnectedManual = false;
            Assert.False(new Instrument().MoveToBootLoaderForupdate("GPIB0::22::INSTR", ref neverConnectedManual, false));
        }

        [Fact]
        public void TimeoutMSIgnoresNegativeValues()
        {
            Instrument instrument = new Instrument();
            // Setting -1 after 0 leaves 0, so a negative value is ignored.
            instrument.TimeoutMS = 0;
            instrument.TimeoutMS = -1;
            Assert.Equal(0, instrument.TimeoutMS);
        }

        [Fact]
        public void CmdArgsTellsTheConnectionTypeAndQuietMode()
        {
            // Types match regardless of case. "lan" and "sockets" select LAN, while "usb", "gpib"
            // and "visa" select VISA.
            foreach (string type in new[] { "lan", "Sockets" })
                Assert.True(new CmdArgs(type, "a", "f").isLANUpdate());
            foreach (string type in new[] { "usb", "GPIB", "Visa" })
                Assert.True(new CmdArgs(type, "a", "f").isVisaUpdate());
            CmdArgs serial = new CmdArgs("serial", "a", "f");
            Assert.False(serial.isLANUpdate() || serial.isVisaUpdate());

            // Only "1" or "true", in any case, turn quiet mode on. "yes" or a missing fourth
            // argument leaves it off.
            Assert.True(new CmdArgs("usb", "a", "f", "1").isQuietMode);
            Assert.True(new CmdArgs("usb", "a", "f", "TRUE").isQuietMode);
            Assert.False(new CmdArgs("usb", "a", "f", "yes").isQuietMode);
            Assert.False(new CmdArgs("usb", "a", "f").isQuietMode);
        }
    }
}
