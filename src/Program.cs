/*
 * Runs a firmware update from the command line and turns its outcome into exit code 0 for success
 * or 1 otherwise. Main builds a CmdArgs from three or four arguments and subscribes a console
 * printer to Progress before it calls Update. Update takes one of two paths. The LAN path connects
 * by IP or hostname and sends the file by FTP. The VISA path reads the file, connects, enters the
 * boot loader and writes the file as one binary block. Each step reports a percentage through
 * Report, any exception becomes a failed report, and the finally block closes whatever connection
 * was opened.
 */
using System;
using System.IO;

namespace Keysight.FirmwareUpdate
{
    /// <summary>
    /// The start: sends a firmware file to an instrument over LAN (FTP) or over VISA (boot loader,
    /// then one binary block).
    /// </summary>
    class Program
    {
        /// <summary>
        /// Raised at each step of the update.
        /// </summary>
        public event EventHandler<FirmwareUpdateProgressEventArgs> Progress;

        public static int Main(string[] args)
        {
            CmdArgs cmdArgs;
            // Three arguments leave quiet mode off, and a fourth carries the quiet flag. Any other
            // count prints the usage line and exits with 1 without touching an instrument.
            if (args.Length == 3)
                cmdArgs = new CmdArgs(args[0], args[1], args[2]);
            else if (args.Length == 4)
                cmdArgs = new CmdArgs(args[0], args[1], args[2], args[3]);
            else
            {
                Console.Error.WriteLine("Usage: FirmwareUpdate.exe <lan|sockets|usb|gpib|visa> <address> <firmware file> [quiet: 1|true]");
                return 1;
            }

            Program program = new Program();
            program.Progress += (sender, e) =>
            {
                // Failures go to standard error even in quiet mode, because quiet only silences
                // progress lines.
                if (e.Failed)
                    Console.Error.WriteLine("Failed: " + e.Message);
                else if (!cmdArgs.isQuietMode)
                    Console.WriteLine("{0}% {1}", e.Percentage, e.Message);
            };
            return program.Update(cmdArgs) ? 0 : 1;
        }

        private bool Update(CmdArgs cmdArgs)
        {
            Instrument instrument = new Instrument();
            try
            {
                string address = cmdArgs.connectionAddress;
                if (cmdArgs.isLANUpdate())
                {
                    this.Report(0, "Connecting to " + address, false);
                    // IO.IsIPAddress decides whether the address is used as an IP or as a
                    // hostname.
                    instrument.Connect(IO.IsIPAddress(address) ? TCPIPPreference.IP : TCPIPPreference.Hostname, address);
                    this.Report(20, "Found " + instrument + ", firmware " + instrument.fwRev, false);
                    this.Report(40, "Sending " + cmdArgs.fileLocation + " by FTP", false);
                    instrument.io.FtpFile(cmdArgs.fileLocation);
                }
                else if (cmdArgs.isVisaUpdate())
                {
                    // The file is read before connecting, so a missing file throws before any
                    // instrument is contacted.
                    byte[] firmware = File.ReadAllBytes(cmdArgs.fileLocation);
                    this.Report(0, "Connecting to " + address, false);
                    instrument.Connect(address);
                    this.Report(20, "Found " + instrument + ", firmware " + instrument.fwRev, false);
                    this.Report(40, "Entering the boot loader", false);
                    bool manual = false;
                    if (!instrument.MoveToBootLoaderForupdate(address, ref manual, false))
                        throw new Exception("The instrument did not enter the boot loader.");
                    this.Report(60, "Sending " + cmdArgs.fileLocation, false);
                    // Header and data form one definite-length block. For example, a 1234-byte
                    // file gets the header "#41234", and the whole block is 6 + 1234 = 1240 bytes.
                    byte[] header = IO.GetBinaryDefiniteSizeBlockHeader(firmware.Length);
                    byte[] block = new byte[header.Length + firmware.Length];
                    header.CopyTo(block, 0);
                    firmware.CopyTo(block, header.Length);
                    if (!instrument.io.WriteBinary(block))
                        throw new Exception("Unable to send the firmware to the instrument.");
                }
                else
                {
                    // An unrecognised type is reported as a failure. The finally block still runs
                    // after this return.
                    this.Report(0, "Unknown connection type: " + cmdArgs.connectionType, true);
                    return false;
                }
                this.Report(100, "Done", false);
                return true;
            }
            catch (Exception ex)
            {
                // Every exception thrown in the try, including the two thrown above, ends as a
                // failed report at 0% and a false result.
                this.Report(0, ex.Message, true);
                return false;
            }
            finally
            {
                // The close is guarded so it runs only for a connection that is open, whichever
                // branch or failure ended the try.
                if (instrument.io != null && instrument.io.IsConnected)
                    instrument.io.Close();
            }
        }

        private void Report(float percentage, string message, bool failed)
        {
            // With no subscriber, reports are dropped and the update still runs.
            if (this.Progress != null)
                this.Progress(this, new FirmwareUpdateProgressEventArgs(percentage, message, failed));
        }
    }
}
