// Stand-in for the instruments (devices), which these machines do not have: one simulated
// instrument with an IEEE 488.2 message exchange, used by the visa32 stand-in and the instrument
// server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Keysight.FirmwareUpdate
{
    /// <summary>
    /// One instrument of instruments.txt: an input buffer, an output queue of one reply, an error
    /// queue, and a boot loader entered by command or by hand.
    /// </summary>
    internal class SimulatedInstrument
    {
        public readonly string Resource;
        private readonly string idn;
        private readonly bool manualBootLoader;
        private readonly string flashFolder;
        private readonly List<byte> input = new List<byte>();
        private readonly Queue<string> errors = new Queue<string>();
        private byte[] output;

        private SimulatedInstrument(string line, string folder)
        {
            string[] fields = line.Split('|');
            this.Resource = fields[0];
            this.idn = fields[1];
            this.manualBootLoader = fields[2] == "manual";
            this.flashFolder = Path.Combine(folder, "flash");
        }

        /// <summary>
        /// Reads the simulated bench; flash/ lies beside the table.
        /// </summary>
        public static List<SimulatedInstrument> Load(string path)
        {
            List<SimulatedInstrument> bench = new List<SimulatedInstrument>();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim() != "" && !line.StartsWith("#"))
                    bench.Add(new SimulatedInstrument(line.Trim(), Path.GetDirectoryName(Path.GetFullPath(path))));
            }
            return bench;
        }

        /// <summary>
        /// 4 while the error queue holds an error, plus 16 while a reply waits unread.
        /// </summary>
        public int StatusByte
        {
            get { return (this.errors.Count > 0 ? 4 : 0) + (this.output != null ? 16 : 0); }
        }

        /// <summary>
        /// Takes bytes in and executes each complete message. With sendReply, each reply is sent
        /// at once; without, it waits in the output queue until it is read.
        /// </summary>
        public void Receive(byte[] data, int count, Action<byte[]> sendReply)
        {
            lock (this)
            {
                for (int i = 0; i < count; i++)
                    this.input.Add(data[i]);
                int length;
                while ((length = this.NextMessageLength()) > 0)
                {
                    byte[] message = this.input.GetRange(0, length).ToArray();
                    this.input.RemoveRange(0, length);
                    this.Execute(message);
                    if (sendReply != null && this.output != null)
                    {
                        sendReply(this.output);
                        this.output = null;
                    }
                }
            }
        }

        /// <summary>
        /// Takes up to count bytes of the waiting reply; null when none waits.
        /// </summary>
        public byte[] Read(int count)
        {
            lock (this)
            {
                if (this.output == null)
                    return null;
                byte[] part = new byte[Math.Min(count, this.output.Length)];
                Array.Copy(this.output, part, part.Length);
                byte[] rest = new byte[this.output.Length - part.Length];
                Array.Copy(this.output, part.Length, rest, 0, rest.Length);
                this.output = rest.Length > 0 ? rest : null;
                return part;
            }
        }

        /// <summary>
        /// Empties input and output; the error queue stays.
        /// </summary>
        public void DeviceClear()
        {
            lock (this)
            {
                this.input.Clear();
                this.output = null;
            }
        }

        /// <summary>
        /// The length of the first complete message: a definite-length block #&lt;n&gt;&lt;len&gt;&lt;bytes&gt;
        /// or a line up to \n; 0 while it is incomplete.
        /// </summary>
        private int NextMessageLength()
        {
            if (this.input.Count > 1 && this.input[0] == '#')
            {
                int digits = this.input[1] - '0';
                if (this.input.Count < 2 + digits)
                    return 0;
                int length = 2 + digits + int.Parse(Encoding.ASCII.GetString(this.input.GetRange(2, digits).ToArray()));
                return this.input.Count < length ? 0 : length;
            }
            return this.input.IndexOf((byte)'\n') + 1;
        }

        private void Execute(byte[] message)
        {
            if (message[0] == '#')
            {
                int start = 2 + message[1] - '0';
                Directory.CreateDirectory(this.flashFolder);
                string file = Path.Combine(this.flashFolder, this.idn.Split(',')[2] + ".img");
                using (FileStream image = File.Create(file))
                {
                    image.Write(message, start, message.Length - start);
                }
                Console.Error.WriteLine("{0}: firmware image saved as {1}", this.Resource, file);
                return;
            }
            string command = Encoding.ASCII.GetString(message).TrimEnd('\n').TrimEnd('\r').Trim().ToUpperInvariant();
            if (command == "")
                return;
            if (command.EndsWith("?") && this.output != null)
            {
                this.output = null;
                this.errors.Enqueue("-410,\"Query INTERRUPTED\"");
            }
            switch (command)
            {
                case "*IDN?":
                    this.Reply(this.idn);
                    break;
                case "*CLS":
                    this.errors.Clear();
                    break;
                case "*STB?":
                    this.Reply(this.StatusByte.ToString());
                    break;
                case "SYST:ERR?":
                    this.Reply(this.errors.Count > 0 ? this.errors.Dequeue() : "+0,\"No error\"");
                    break;
                case "DIAG:BOOTM?":
                    this.Reply(this.manualBootLoader ? "1" : "0");
                    break;
                case "DIAG:BOOTM":
                    Console.Error.WriteLine("{0}: entered the boot loader", this.Resource);
                    break;
                default:
                    this.errors.Enqueue("-113,\"Undefined header\"");
                    break;
            }
        }

        private void Reply(string text)
        {
            this.output = Encoding.ASCII.GetBytes(text + "\n");
        }
    }
}
