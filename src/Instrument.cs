using System;
using System.Windows.Forms;

namespace Keysight.FirmwareUpdate
{
    // This class stores identification information about the instrument,
    // and initializes a connection
    public class Instrument
    {
        public string company; // Manufacturers name
        public string model; // Instrument model
        public string serial; // Instrument serial number
        public string fwRev; // Firmware revision

        public string idnString; // IDN? string for this particular unit      
        
        /// <summary>
        /// Used as the receive timeout for every query after connecting.
        /// </summary>
        private int timeoutMS = 10000; // I/O timeout in msec
        /// <summary>
        /// Connect timeout is kept apart from the I/O timeout and is not changed by TimeoutMS.
        /// </summary>
        private int connectTimeoutMS = 15000;

        public bool supportsUSB; // True if instrument is known to have USB
        public bool supportsGPIB; // True if instrument is known to have GPIB
        public bool supportsLAN; // True if instrument is known to have LAN
        public bool ableToUpdateViaFrontUSB;
        public int lanUpdateType; // LAN update protocol to use
        public string lanConnectInfo; // Applicable IP, host-name or Gateway address
        public string usbFolder = "";

        // Sets I/O timeout in milliseconds
        public int TimeoutMS
        {
            get { return timeoutMS; }
            set
            {
                // Negative values are ignored and the previous timeout stays in effect; zero is
                // accepted.
                if (value >= 0)
                    timeoutMS = value;
            }
        }
        
        
        public IO io;

        public ConnectionInfo info;

        // Constructor
        public Instrument()
        {
        }
        
        // Connects to a new instrument at the connection address specified in rDescrip
        // Returns the model when complete.
        public string Connect(string rDescrip)
        {
            // A fresh ConnectionInfo is built on every call, so settings from an earlier
            // connection, such as the port, are not carried over.
            info = new ConnectionInfo();
            info.ConnectTimeoutMS = connectTimeoutMS;
            info.ReceiveTimeoutMS = timeoutMS;
            info.ResourceDescriptor = rDescrip;
            info.Library = IOLibrary.VISA;

            return IDNHandshake();
        }

        /// <summary>
        /// Only one of Hostname or IP is filled in, chosen by ioPref; the other stays null.
        /// </summary>
        public string Connect(TCPIPPreference ioPref, string address)
        {
            info = new ConnectionInfo();
            info.Library = IOLibrary.Sockets;
            if (ioPref == TCPIPPreference.Hostname)
                info.Hostname = address;
            else
                info.IP = address;
            info.TCPIPPreference = ioPref;
            return IDNHandshake();
        }

        // Does *IDN? and parses out results
        public string IDNHandshake()
        {
            // Any open session is closed first, so repeated handshakes never leave two sessions on
            // the same instrument.
            if (io != null && io.IsConnected)
                io.Close();

            io = new IO();
            // Timeouts are copied in again here, since info may have been built with the
            // ConnectionInfo defaults of 5000 ms.
            info.ConnectTimeoutMS = connectTimeoutMS;
            info.ReceiveTimeoutMS = timeoutMS;
            io.Connect(info);

            // Clear the I/O buffers
            io.DeviceClear();

            // Send "*IDN?"
            idnString = io.Query("*IDN?");

            // A reply needs four comma-separated fields: company, model, serial and firmware.
            string[] s = idnString.Split(',');
            if (s.Length < 4)
                throw new Exception("Invalid identification string returned from instrument");

            company = s[0];
            model = s[1];
            serial = s[2];
            fwRev = s[3];

            return model;
        }
        
        // Puts the instrument into boot loader, asking the user to do it manually when needed
        public bool MoveToBootLoaderForupdate(string rDescrip, ref bool ManualenterBB, bool recovery)
        {
            // Shown both in recovery mode and when the instrument cannot enter boot loader by
            // command.
            string fwmessage = "Please enter boot loader manually. " + "\r\n"
                                + "Click OK after the instrument has entered boot loader." + "\r\n"
                                + " " + "\r\n" + "Please make sure that there is no other instrument connected to your PC that has entered boot loader at the same time.";
            try
            {
                // Recovery skips all I/O, since the instrument may not answer; the user always
                // enters boot loader by hand.
                if (recovery == false)
                {
                    // This reconnect uses info, so Connect must have been called before; otherwise
                    // info is null and the outer catch returns false.
                    if (io == null || !io.IsConnected)
                    {
                        io = new IO();
                        info.ConnectTimeoutMS = connectTimeoutMS;
                        info.ReceiveTimeoutMS = timeoutMS;
                        io.Connect(info);

                        // Clear the I/O buffers
                        io.DeviceClear();
                    }

                    try
                    {
                        // If the instrument does not identify itself, true is returned with no
                        // boot loader step and ManualenterBB unchanged.
                        IDNHandshake();
                    }

                    catch
                    {
                        return true;
                    }
                    // Clears the error queue so that SYST:ERR? below only reports the error raised
                    // by the DIAG:BOOTM? write.
                    io.Write("*CLS");//Error Que clear before querying boot

                    System.Threading.Thread.Sleep(50);

                    // Written without reading the reply, so that the error check below decides
                    // which path is taken.
                    io.Write("DIAG:BOOTM?");
                    System.Threading.Thread.Sleep(100);
                    String ErrString = io.Query("SYST:ERR?");

                    //Checks for Boot message in Error Que
                    if (ErrString.StartsWith("-410"))
                    {

                        // A reply other than 1 leaves ManualenterBB unchanged, so the command path
                        // below is taken. A non-numeric reply throws and the method returns false.
                        int BBVal = int.Parse(io.Query("DIAG:BOOTM?"));//Fetching again as err.
                        if (BBVal == 1)
                            ManualenterBB = true;
                    }
                    else
                    {
                        ManualenterBB = true;
                    }

                    // ManualenterBB is ref and never reset to false here, so a true value from the
                    // caller always brings up the dialog.
                    if (ManualenterBB == true)
                    {
                        DialogResult fwStatus = MessageBox.Show(fwmessage, "Enter boot loader manually", MessageBoxButtons.OKCancel);
                        if (fwStatus == DialogResult.Cancel)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Sent without reading anything back; true is returned without confirming
                        // the instrument entered boot loader.
                        io.Write("DIAG:BOOTM");

                    }
                }
                else
                {
                    ManualenterBB = true;
                    DialogResult fwStatus = MessageBox.Show(fwmessage, "Enter boot loader manually", MessageBoxButtons.OKCancel);
                    if (fwStatus == DialogResult.Cancel)
                    {
                        return false;
                    }
                }
                return true;//Done Successfully
            }

            catch (Exception)
            {
                // Any I/O or parse failure is reported only as false; the exception is dropped.
                return false;
            }
        }
        
        /// <summary>
        /// returns a string representation of the instrument
        /// Consists of Manufacturer model (serial)
        /// </summary>
        public override string ToString()
        {
            // Fields are null until a handshake succeeds, and then appear as empty text.
            return company + " " + model + " (" + serial + ")";
        }

        public void Stop()
        {
        }

        public void WaitToFinish()
        {
        }

    }

    /// <summary>
    /// A Connection info class exposed to the end user to specify the
    /// connection details for VISA or Sockets
    /// </summary>
    public class ConnectionInfo : ModelBase
    {
        // Use property access for these currently hidden fields
        IOLibrary library;
        string resourceDescriptor;
        TCPIPPreference tcpipPreference;
        string hostname;
        string ip;
        int port;

        /// <summary>
        /// Defaults apply until a connection sets its own values; Instrument.Connect replaces both
        /// timeouts with its own.
        /// </summary>
        public ConnectionInfo()
        {
            // set the defaults
            ConnectTimeoutMS = 5000;
            ReceiveTimeoutMS = 5000;
            // 5025 is the default socket port; the hostname/IP overload of Connect never changes
            // it.
            port = 5025;
        }

        /// <summary>
        /// Sets the IO library to use in making the connection (VISA or Sockets)
        /// </summary>
        public IOLibrary Library
        {
            get
            {
                return library;
            }
            set
            {
                library = value;
                this.OnPropertyChanged("Library");
            }
        }

        /// <summary>
        /// Sets the VISA resource descriptor
        /// </summary>
        public string ResourceDescriptor
        {
            get
            {
                return resourceDescriptor;
            }
            set
            {
                resourceDescriptor = value;
                this.OnPropertyChanged("ResourceDescriptor");
            }
        }

        /// <summary>
        /// Sets whether the socket connection uses the hostname or the ip address
        /// </summary>
        public TCPIPPreference TCPIPPreference
        {
            get
            {
                return tcpipPreference;
            }
            set
            {
                tcpipPreference = value;
                this.OnPropertyChanged("TCPIPPreference");
            }
        }

        /// <summary>
        /// Sets the hostname connecting to
        /// </summary>
        public string Hostname
        {
            get
            {
                return hostname;
            }
            set
            {
                hostname = value;
                this.OnPropertyChanged("Hostname");
            }
        }
        /// <summary>
        /// Sets the ip address connecting to
        /// </summary>
        public string IP
        {
            get
            {
                return ip;
            }
            set
            {
                ip = value;
                this.OnPropertyChanged("IP");
            }
        }
        /// <summary>
        /// Sets the port when connection via sockets
        /// </summary>
        public int Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
                this.OnPropertyChanged("Port");
            }
        }
        /// <summary>
        /// Timeout used when connecting to the instrument
        /// </summary>
        public int ConnectTimeoutMS;
        /// <summary>
        /// Uses ReceiveTimeoutMS for all IO transaction
        /// </summary>
        public int ReceiveTimeoutMS;

    }
}
