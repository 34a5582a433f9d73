using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Keysight.FirmwareUpdate.Tests
{
    public class IOTests
    {
        /// <summary>
        /// Connects an IO over a raw socket to a peer played by the test; returns the peer's end.
        /// </summary>
        private static NetworkStream ConnectPeer(IO io)
        {
            // Port 0 lets the system pick a free port. The listener stops after its single accept
            // because each call connects the IO once.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            io.Connect(new ConnectionInfo { Library = IOLibrary.Sockets, TCPIPPreference = TCPIPPreference.IP, IP = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port });
            NetworkStream peer = listener.AcceptTcpClient().GetStream();
            listener.Stop();
            return peer;
        }

        private static string Receive(NetworkStream peer, int count)
        {
            byte[] data = new byte[count];
            // Read can return fewer bytes than asked, so the loop continues until count bytes have
            // arrived.
            for (int pos = 0; pos < count; )
                pos += peer.Read(data, pos, count - pos);
            return Encoding.ASCII.GetString(data);
        }

        private static void Send(NetworkStream peer, string text)
        {
            peer.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
        }

        [Fact]
        public void WriteAddsOneEndlineAndQueryTrimsIt()
        {
            IO io = new IO();
            NetworkStream peer = ConnectPeer(io);

            // The expected stream "MEAS?\nAB\n" is 9 bytes. The trailing \0 becomes one newline,
            // Write(false, ...) adds none, and a text already ending in \n gets no second one.
            Assert.True(io.Write("MEAS?\0"));
            Assert.True(io.Write(false, "A"));
            Assert.True(io.Write("B\n"));
            Assert.Equal("MEAS?\nAB\n", Receive(peer, 9));

            // The reply is queued before the query, so Query returns at once. The newline is
            // trimmed off the result, and the peer then checks that the query went out as
            // "VAL?\n".
            Send(peer, "42\n");
            Assert.Equal("42", io.Query("VAL?"));
            Assert.Equal("VAL?\n", Receive(peer, 5));

            // An empty reply is no error code: clearErrors gives up instead of asking forever.
            Send(peer, "\n");
            // The call runs on a task with a 2-second wait, so a loop that never ends fails the
            // test instead of hanging it. Closing the peer afterwards frees any blocked read.
            Task<bool> clearing = Task.Run(() => io.clearErrors());
            bool ended = clearing.Wait(2000);
            peer.Close();
            Assert.True(ended);
            Assert.False(clearing.Result);
            io.Close();
        }

        [Fact]
        public void BinaryBlocksAreWrittenAndReadWhole()
        {
            IO io = new IO();
            NetworkStream peer = ConnectPeer(io);

            byte[] header = IO.GetBinaryDefiniteSizeBlockHeader(1234);
            Assert.Equal("#41234", Encoding.ASCII.GetString(header));
            string data = new string('x', 1234);
            byte[] block = new byte[header.Length + data.Length];
            header.CopyTo(block, 0);
            Encoding.ASCII.GetBytes(data).CopyTo(block, header.Length);
            Assert.True(io.WriteBinary(block));
            Assert.Equal("#41234" + data, Receive(peer, block.Length));

            // Two blocks separated by a comma: "#15hello" is 1 length digit and 5 bytes, and "#10"
            // is a block of length 0, so the second block comes back empty rather than null.
            Send(peer, "#15hello,#10\n");
            byte[][] blocks = io.ReadBinaryDefiniteSizeBlocks(2);
            Assert.Equal("hello", Encoding.ASCII.GetString(blocks[0]));
            Assert.Empty(blocks[1]);

            // Without the comma between the blocks, the test expects the second entry to be null.
            Send(peer, "#15hello#10\n");
            blocks = io.ReadBinaryDefiniteSizeBlocks(2);
            Assert.Equal("hello", Encoding.ASCII.GetString(blocks[0]));
            Assert.Null(blocks[1]);

            // A peer that closes in the middle of a block ends the read.
            peer = ConnectPeer(io);
            Send(peer, "#15he");
            peer.Close();
            Task<byte[][]> reading = Task.Run(() => io.ReadBinaryDefiniteSizeBlocks(1));
            Assert.True(reading.Wait(5000));
            Assert.Null(reading.Result[0]);
            io.Close();
        }

        [Fact]
        public void StatusByteErrorQueueAndDeviceClearOverVisa()
        {
            IO io = new IO();
            // Reading ReceiveTimeout before any connection throws.
            Assert.Throws<Exception>(() => io.ReceiveTimeout);
            io.Connect(new ConnectionInfo { Library = IOLibrary.VISA, ResourceDescriptor = "GPIB0::22::INSTR" });
            io.ReceiveTimeout = 1234;
            Assert.Equal(1234, io.ReceiveTimeout);
            io.SendEndEnabled = false;
            Assert.False(io.SendEndEnabled);

            // In the simulated instrument, status bit 4 means an error is queued and 16 means a
            // reply waits unread. "BOGUS" queues an undefined-header error, and clearErrors
            // empties the queue. An unread *IDN? reply sets 16, and DeviceClear drops it.
            io.Write("BOGUS");
            Assert.Equal("4", io.QuerySTB());
            Assert.True(io.clearErrors());
            Assert.Equal("0", io.QuerySTB());

            io.Write("*IDN?");
            Assert.Equal("16", io.QuerySTB());
            io.DeviceClear();
            Assert.Equal("0", io.QuerySTB());
            io.Close();
        }
    }
}
