/*
 * Wraps one instrument connection that talks through either a VISA session or a raw TCP socket,
 * with the choice taken from the ConnectionInfo given to Connect. Instrument reads and writes each
 * switch on Info.Library and take the shared Lock, so string commands, binary blocks, status reads
 * and device clears go to whichever transport is open. Connect must run first, because the socket,
 * its stream and the VISA object exist only after it. A query is a write followed by a read under
 * one lock, and definite-length binary blocks of the form '#', digit count, length, data are built
 * and parsed here. File uploads bypass both transports and go over FTP to Info.IP.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using System.ComponentModel;
 
namespace Keysight.FirmwareUpdate
{
    public class IO
    {
        /// <summary>
        /// Used by the Sockets path only; ConnectSockets replaces both on each connect and Close
        /// sets both to null.
        /// </summary>
        private TcpClient socket;
        private NetworkStream socketStream;
        /// <summary>
        /// Connect replaces this with the caller's object and, for sockets, writes the resolved IP
        /// and hostname into it.
        /// </summary>
        public ConnectionInfo Info
        {
            get;
            protected set;
        }

        /// <summary>
        /// Created anew by each VISA Connect; members that pass through to it need such a connect
        /// first.
        /// </summary>
        private VisaIO visaIO;

        public bool IsConnected { get; protected set; }

        /// <summary>
        /// Set to the address string the socket connected with, whether an IP or a hostname.
        /// </summary>
        public string ConnectionString;

        public bool AttemptIPResolve;

        /// <summary>
        /// Read by ConnectSockets: true makes a failed connect throw, false makes it return false.
        /// The constructor starts it as true.
        /// </summary>
        public bool ThrowExceptions;

        /// <summary>
        /// When set, a socket connect made by IP address also does a reverse DNS lookup to fill
        /// Info.Hostname.
        /// </summary>
        public bool ResolveIPToHostnameOnSocketsConnect;

        /// <summary>
        /// Passes straight through to the VISA object, so it needs a VISA Connect first.
        /// </summary>
        public bool SendEndEnabled
        {
            get { return this.visaIO.SendEndEnabledVisa; }
            set { this.visaIO.SendEndEnabledVisa = value; } 
        }

        /// <summary>
        /// Sockets use the TcpClient's ReceiveTimeout in milliseconds and VISA uses the VISA
        /// object's timeout. Both accessors throw while Library is still NotSet.
        /// </summary>
        public int ReceiveTimeout
        {
            get
            {
                lock (this.Lock)
                {
                    int receiveTimeout = 0;
                    if (Info.Library == IOLibrary.Sockets)
                    {
                        receiveTimeout = this.socket.ReceiveTimeout;
                    }
                    else if (Info.Library == IOLibrary.VISA)
                    {
                        receiveTimeout = this.visaIO.Timeout;
                    }
                    else
                    {
                        throw new Exception("Set initial value in Connect.");
                    }
                    return receiveTimeout;
                }
            }
            set
            {
                lock (this.Lock)
                {
                    if (Info.Library == IOLibrary.Sockets)
                    {
                        this.socket.ReceiveTimeout = value;
                    }
                    else if (Info.Library == IOLibrary.VISA)
                    {
                        this.visaIO.Timeout = value;
                    }
                    else
                    {
                        throw new Exception("Set initial value in Connect.");
                    }
                }
            }
        }

        /// <summary>
        /// Public so a caller can hold it across several calls. The I/O methods lock it too, and C#
        /// locks are reentrant on one thread, so QuerySTB calling Query does not deadlock.
        /// </summary>
        public object Lock { get; private set; }

        /// <summary>
        /// Library starts as NotSet, so ReceiveTimeout throws and I/O dispatch falls to its default
        /// case until Connect sets a real library.
        /// </summary>
        public IO()
        {
            this.Info = new ConnectionInfo();
            this.Info.Library = IOLibrary.NotSet;
            this.Lock = new object();
            this.ThrowExceptions = true;
        }

        ~IO()
        {
        }

        /// <summary>
        /// Returns whether the connection opened. Any other library value, NotSet included, throws
        /// NotImplementedException.
        /// </summary>
        public bool Connect(ConnectionInfo info)
        {
            this.Info = info;
            switch (this.Info.Library)
            {
                case IOLibrary.VISA:
                    // A new VisaIO is created on every Connect, after the open session is closed.
                    // IsConnected is set only when ConnectVISA succeeds.
                    if (this.visaIO != null && this.IsConnected)
                        this.visaIO.CloseVisa();
                    this.visaIO = new VisaIO();
                    if (this.visaIO.ConnectVISA(info.ResourceDescriptor, this.Info.ConnectTimeoutMS, this.Info.ReceiveTimeoutMS))
                    {
                        this.IsConnected = true;
                        return true;
                    }
                    return false;
                    

                case IOLibrary.Sockets:
                    string address;
                    // TCPIPPreference.IP connects to Info.IP; any other preference connects to
                    // Info.Hostname.
                    if (this.Info.TCPIPPreference == TCPIPPreference.IP)
                    {
                        address = this.Info.IP;
                    }
                    else
                    {
                        address = this.Info.Hostname;
                    }
                    string ip, hostname;
                    bool connected = this.ConnectSockets(address, this.Info.Port, this.Info.ConnectTimeoutMS, this.Info.ReceiveTimeoutMS, ResolveIPToHostnameOnSocketsConnect, out ip, out hostname);
                    // Overwritten even when ConnectSockets returns false, in which case both come
                    // back as empty strings.
                    this.Info.IP = ip;
                    this.Info.Hostname = hostname;
                    return connected;

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Sets up socket. If set, will resolve IP to hostname.
        /// </summary>
        private bool ConnectSockets(string address, int port, int connectTimeoutMS, int receiveTimeoutMS, bool resolveIPToHostname, out string ip, out string hostname)
        {
            hostname = "";
            ip = "";
            // The earlier stream and socket are closed before a new TcpClient replaces them, so
            // reconnecting does not leave the old connection open.
            if (this.socketStream != null)
            {
                this.socketStream.Close();
                this.socketStream.Dispose();
            }
            if (this.socket != null)
                this.socket.Close();

            this.socket = new TcpClient();

            // BeginConnect with WaitOne limits the wait to connectTimeoutMS instead of the system
            // connect timeout. A refused connection completes the wait too, so the socket must
            // also be connected.
            IAsyncResult res = this.socket.BeginConnect(address, port, null, null);
            bool success = res.AsyncWaitHandle.WaitOne(connectTimeoutMS, true);
            // On a timeout or refusal the socket is closed; ThrowExceptions then chooses between
            // an exception naming the address and port and a false return.
            if (!success || !this.socket.Connected)
            {
                this.socket.Close();
                if (this.ThrowExceptions)
                {
                    throw new Exception(string.Format("Unable to connect to {0} port {1}.", address, port));
                }
                return false;
            }
            // For an IP address, ip is the address itself. Hostname comes from a reverse lookup
            // only when ResolveIPToHostnameOnSocketsConnect is set; otherwise it stays empty.
            if (IsIPAddress(address))
            {
                if (this.ResolveIPToHostnameOnSocketsConnect)
                {
                    IPHostEntry iphost = Dns.GetHostEntry(address);
                    hostname = iphost.HostName;
                }
                ip = address;
            }
            else
            {              
                hostname = address;
                // For a hostname, the first address DNS returns becomes ip; if the lookup returns
                // none, ip stays empty. This lookup runs after the socket is already connected.
                IPAddress[] ips = Dns.GetHostAddresses(address);
                if (ips.Length > 0)
                {
                    ip = ips[0].ToString();
                }
            }
            this.ConnectionString = address;
            this.socket.ReceiveTimeout = receiveTimeoutMS;
            // NoDelay turns off Nagle batching, so short commands go out at once instead of
            // waiting to be coalesced.
            this.socket.NoDelay = true;
            // The 60000-byte buffers and the 10000 ms send timeout apply to every socket
            // connection, whatever the ConnectionInfo says.
            this.socket.ReceiveBufferSize = 60000;
            this.socket.SendBufferSize = 60000;
            this.socket.SendTimeout = 10000;
            this.socketStream = this.socket.GetStream();
            this.IsConnected = true;
            return true;
        }

        /// <summary>
        /// Closes whichever transport Library names and clears IsConnected; NotSet throws
        /// NotImplementedException.
        /// </summary>
        public void Close()
        {
            switch (this.Info.Library)
            {
                case IOLibrary.VISA:
                    this.visaIO.CloseVisa();
                    this.IsConnected = false;
                    break;
                case IOLibrary.Sockets:
                    // A failed first connect leaves no stream.
                    if (this.socketStream != null)
                    {
                        this.socketStream.Close();
                        this.socketStream.Dispose();
                    }
                    // Both fields are set to null so a later ConnectSockets does not close them a
                    // second time.
                    this.socketStream = null;
                    this.socket.Close();
                    this.socket = null;
                    this.IsConnected = false;
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// True for any text IPAddress.TryParse accepts, such as an IPv4 or IPv6 literal. A host
        /// name returns false and is resolved through DNS by ConnectSockets.
        /// </summary>
        public static bool IsIPAddress(string iphostname)
        {
            IPAddress addr;
            return IPAddress.TryParse(iphostname, out addr);
        }

        /// <summary>
        /// Shows a modal message box titled with the exception's source. The methods that call it
        /// do not rethrow afterwards.
        /// </summary>
        private void HandleException(Exception ex)
        {
            MessageBox.Show(ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// Sends a device clear through VISA and does nothing on sockets. Errors go to a message
        /// box rather than to the caller.
        /// </summary>
        public void DeviceClear()
        {
            lock (this.Lock)
            {
                try
                {
                    switch (this.Info.Library)
                    {
                        case IOLibrary.VISA:
                            this.visaIO.Clear();
                            break;
                        case IOLibrary.Sockets:
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }

        /// <summary>
        /// Returns the status byte as text: VISA reads it directly, and sockets send the *stb?
        /// query and return its reply. After an error shown in a message box, it returns null.
        /// </summary>
        public string QuerySTB()
        {
            lock (this.Lock)
            {
                try
                {
                    switch (this.Info.Library)
                    {
                        case IOLibrary.VISA:
                            return this.visaIO.ReadSTB();
                        case IOLibrary.Sockets:
                            return Query("*stb?");
                        default:
                            throw new NotImplementedException();
                    }
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
                return null;
            }
        }

        public bool Write(string format, params object[] args)
        {
            return Write(true, format, args);
        }

        /// <summary>
        /// Strips trailing NUL characters, then appends one newline when appendEndline is set and
        /// the text does not already end with one: "*IDN?" becomes "*IDN?\n", while "*RST\n" is
        /// sent unchanged. Formatting runs outside the try, so a bad format string still throws;
        /// transport errors return false.
        /// </summary>
        public bool Write(bool appendEndline, string format, params object[] args)
        {
            lock (this.Lock)
            {
                string s = String.Format(format, args);
                s = s.TrimEnd('\0');
                if (appendEndline && (s[s.Length - 1] != '\n'))
                {
                    s += '\n';
                }
                try
                {
                    switch (this.Info.Library)
                    {
                        case IOLibrary.VISA:
                            this.visaIO.WriteString(s);
                            break;
                        case IOLibrary.Sockets:
                            // Socket writes are ASCII-encoded, so each non-ASCII character is
                            // replaced before it is sent.
                            byte[] data = Encoding.ASCII.GetBytes(s);
                            this.socketStream.Write(data, 0, data.Length);
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Writes one binary block to the instrument.
        /// </summary>
        public bool WriteBinary(byte[] data)
        {
            // Sends the bytes as they are, with no header or newline added; prefix them with
            // GetBinaryDefiniteSizeBlockHeader to form a definite-length block. Any error returns
            // false.
            lock (this.Lock)
            {
                int origTimeout;
                try
                {
                    switch (this.Info.Library)
                    {
                        case IOLibrary.VISA:
                            // The VISA timeout is raised to 30000 for the write and restored in
                            // finally even if the write throws, so later reads keep the caller's
                            // timeout.
                            origTimeout = this.visaIO.Timeout;
                            this.visaIO.Timeout = 30000;
                            try
                            {
                                this.visaIO.Write(ref data, data.Length);
                            }
                            finally
                            {
                                this.visaIO.Timeout = origTimeout;
                            }
                            break;

                        case IOLibrary.Sockets:
                            this.socketStream.Write(data, 0, data.Length);
                            break;

                        default:
                            throw new NotImplementedException();
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                
                return true;
            }
        }

        /// <summary>
        /// Creates a standard Definite-Length block header that can be appended to data.
        /// </summary>
        public static byte[] GetBinaryDefiniteSizeBlockHeader(int dataLength)
        {
            // length is the number of decimal digits in dataLength and must fit the single count
            // digit after '#'. For 1234, length is 4 and the header is "#41234"; a ten-digit size
            // such as 1000000000 gives 10 and throws.
            int i, length = dataLength.ToString().Length;
            if (length < 0 || length > 9)
                throw new Exception("Size of Length is out of bounds for WriteBinaryDefiniteSizeBlock.");
            // Two bytes hold '#' and the digit count, then one byte per digit; the data itself
            // goes after this header.
            byte[] ary = new byte[2 + length];
            ary[0] = Encoding.ASCII.GetBytes("#")[0]; // 0x23
            ary[1] = Encoding.ASCII.GetBytes(length.ToString())[0];
            byte[] lengthBytes = Encoding.ASCII.GetBytes(dataLength.ToString());
            i = 2;
            foreach (byte b in lengthBytes)
            {
                ary[i] = b;
                i++;
            }
            return ary;
        }

        public string Read()
        {
            return Read(512, true, false);
        }

        /// <summary>
        /// Returns an empty string on failure. Unless quiet is set, the error is shown first,
        /// preceded by a connection-lost message when its text matches the socket's no-response
        /// error.
        /// </summary>
        public string Read(int readCount, bool trimEndline, bool quiet = false)
        {
            lock (this.Lock)
            {
                string result = "";
                try
                {
                    switch (this.Info.Library)
                    {
                        case IOLibrary.VISA:
                            result = this.visaIO.ReadString(readCount);
                            break;
                        case IOLibrary.Sockets:
                            result = this.ReadSocket(readCount);
                            break;
                        default:
                            throw new NotImplementedException();
                    }

                    if (trimEndline)
                    {
                        // Removes every trailing newline, not only the last one.
                        result = result.TrimEnd('\n');
                    }
                }
                catch (Exception e)
                {
                    if (!quiet)
                    {
                        if (e.ToString().Contains("connected host has failed to respond."))
                        {
                            HandleException(new Exception("Device Connection Has Been Lost!"));
                        }
                        HandleException(e);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Does a single stream read of at most readCount bytes, decodes it as ASCII and drops the
        /// zero bytes left in the unused part of the buffer. A reply longer than readCount stays in
        /// the stream for the next read.
        /// </summary>
        protected string ReadSocket(int readCount)
        {
            byte[] result = new byte[readCount];
            this.socketStream.Read(result, 0, readCount);
            string data = Encoding.ASCII.GetString(result);
            return data.TrimEnd('\0');
        }

        /// <summary>
        /// Any exception is swallowed and null is returned, so callers must check for null.
        /// </summary>
        public byte[] ReadBinary(int readCount)
        {
            lock (this.Lock)
            {
                byte[] result = null;
                try
                {
                    switch (this.Info.Library)
                    {
                        case IOLibrary.VISA:
                            result = this.visaIO.Read(readCount);
                            break;

                        case IOLibrary.Sockets:
                            result = this.ReadSocketBinary(readCount);
                            break;

                        default:
                            throw new NotImplementedException();
                    }
                }
                catch (Exception)
                {
                }
                
                return result;
            }
        }

        /// <summary>
        /// Either fills exactly readCount bytes or throws. For readCount 0, the first read asks for
        /// zero bytes, gets 0 back and takes the connection-closed branch.
        /// </summary>
        protected byte[] ReadSocketBinary(int readCount)
        {
            byte[] result = new byte[readCount];
            int pos = 0;
            do
            {
                // A stream read may return fewer bytes than asked for, so this keeps reading until
                // readCount bytes have arrived. A read of 0 bytes means the peer closed the
                // connection.
                int read = this.socketStream.Read(result, pos, result.Length - pos);
                if (read == 0)
                    throw new Exception("Connection closed by the instrument.");
                pos += read;
            } while (pos < readCount);
            if (pos != readCount)
                throw new Exception("read more bytes than expected.");
            return result;
        }
        
        /// <summary>
        /// Reads a response made of definite-length binary blocks separated by commas and terminated by an endline.
        /// </summary>
        /// <param name="blocksCount">Number of blocks to read.</param>
        public byte[][] ReadBinaryDefiniteSizeBlocks(int blocksCount)
        {
            // For "#15HELLO,#10\n" with two blocks, the first header gives one length digit, then
            // "5", then five data bytes, then a comma. The second gives length 0 and an empty
            // array, then the newline.
            lock (this.Lock)
            {
                byte[] blockBytes, encodedLength = new byte[1];
                int dataLength;
                // Any read or parse error ends the loop silently, and blocks not yet read stay
                // null in the returned array, so callers should check each entry.
                byte[][] result = new byte[blocksCount][];
                try
                {

                    for (int count = 0; count < blocksCount; count++)
                    {
                        // read from the device
                        blockBytes = this.ReadBinary(2);

                        // parse the bytes
                        if (blockBytes[0] != 0x23) // 0x23 is '#'
                            throw new Exception("Unexpected block header.");
                        encodedLength[0] = blockBytes[1];
                        // The digit after '#' gives the count of length digits that follow. A
                        // non-digit makes int.Parse throw, which is caught below.
                        int lengthLength = int.Parse(Encoding.ASCII.GetString(encodedLength));
                        if (lengthLength < 0 || lengthLength > 9)
                            throw new Exception("Unexpected size of length string.");

                        blockBytes = this.ReadBinary(lengthLength);
                        dataLength = int.Parse(Encoding.ASCII.GetString(blockBytes));
                        // A zero length yields an empty array without calling ReadBinary, which on
                        // sockets would return null for a zero count.
                        if (dataLength > 0)
                        {
                            result[count] = this.ReadBinary(dataLength);
                        }
                        else
                        {
                            result[count] = new byte[0];
                        }
                        // consume the trailing comma/endline
                        if (count != blocksCount - 1)
                        {
                            // Requiring the separator after each block leaves the stream at the
                            // start of the next response.
                            encodedLength = this.ReadBinary(1);
                            if (encodedLength[0] != 0x2c) // 0x2c is ','
                                throw new Exception("Comma not found.");
                        }
                        else
                        {
                            encodedLength = this.ReadBinary(1);
                            if (encodedLength[0] != 0x0a) // 0x0a is '\n'
                                throw new Exception("Trailing endline not found in binary block");
                        }
                    }
                }
                catch (Exception)
                {
                }

                return result;
            }
        }

        /// <summary>
        /// Holds Lock across both the write and the read, so no other thread's command can come
        /// between this command and its reply.
        /// </summary>
        public string Query(bool writeAppendEndline, int readCount, bool readTrimEndline, string format, params object[] args)
        {
            string s = String.Format(format, args);
            lock (this.Lock)
            {
                this.Write(writeAppendEndline, s);
                return this.Read(readCount, readTrimEndline);
            }
        }

        /// <summary>
        /// Sends SYST:ERR? until a reply contains "+0", the SCPI code for an empty error queue,
        /// then returns true. It returns false on a failed write or an empty reply.
        /// </summary>
        public bool clearErrors()
        {
            string result = "";
            while (!result.Contains("+0"))
            {
                if (!Write(true, "SYST:ERR?"))
                {
                    return false;
                }
                else
                {
                    result = Read();
                    // Nothing came back (a timeout or an empty reply), so asking again would never
                    // end.
                    if (result == "")
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Appends a newline, reads up to 512 bytes and trims trailing newlines.
        /// </summary>
        public string Query(string format, params object[] args)
        {
            return Query(true, 512, true, format, args);
        }

        /// <summary>
        /// Uploads to the FTP root of Info.IP under the local file's name, so Info.IP must hold the
        /// instrument address. A Sockets connect fills it in.
        /// </summary>
        public void FtpFile(string filename)
        {
            FileInfo fileInf = new FileInfo(filename);
            string uri;
            FileStream fs = null;
            Stream strm = null;
            uri = "ftp://" + this.Info.IP + "/" + fileInf.Name;

            try
            {              
                FtpWebRequest reqFTP;
                reqFTP = (FtpWebRequest)FtpWebRequest.Create(new Uri(uri));
                // Uses binary mode, active FTP, no proxy and no keep-alive, with ContentLength set
                // to the local file size.
                reqFTP.ContentLength = fileInf.Length;
                reqFTP.UseBinary = true;
                reqFTP.KeepAlive = false;
                reqFTP.Proxy = null;
                reqFTP.Method = WebRequestMethods.Ftp.UploadFile;
                reqFTP.UsePassive = false;
                int buffLength = 2048;
                byte[] buff = new byte[buffLength];
                fs = fileInf.OpenRead();
                strm = reqFTP.GetRequestStream();
                // Copies in 2048-byte chunks until Read returns 0 at end of file.
                int contentLen = fs.Read(buff, 0, buffLength);
                while (contentLen != 0)
                {
                    strm.Write(buff, 0, contentLen);
                    contentLen = fs.Read(buff, 0, buffLength);
                }
                

            }
            catch (Exception ex)
            {
                // On failure, whichever streams were opened are closed and the exception is
                // rethrown to the caller.
                if (strm != null)
                {
                    strm.Flush();
                    strm.Dispose();
                    strm.Close();
                }
                if (fs != null)
                {
                    fs.Flush();
                    fs.Dispose();
                    fs.Close();
                }
                throw ex;
            }
            strm.Flush();
            strm.Dispose();
            strm.Close();
            fs.Flush();
            fs.Dispose();
            fs.Close();
        }

        /// <summary>
        /// Same upload as the other overload, except that the remote name is remoteImagefilename
        /// rather than the local file's name.
        /// </summary>
        public void FtpFile(string filename, string remoteImagefilename, BackgroundWorker bgWorker)
        {
            FileInfo fileInf = new FileInfo(filename);
            string uri;
            FileStream fs = null;
            Stream strm = null;
            uri = "ftp://" + this.Info.IP + "/" + remoteImagefilename;

            try
            {
                FtpWebRequest reqFTP;
                reqFTP = (FtpWebRequest)FtpWebRequest.Create(new Uri(uri));
                reqFTP.ContentLength = fileInf.Length;
                reqFTP.UseBinary = true;
                reqFTP.KeepAlive = false;
                reqFTP.Proxy = null;
                reqFTP.Method = WebRequestMethods.Ftp.UploadFile;
                reqFTP.UsePassive = false;
                int buffLength = 2048;
                byte[] buff = new byte[buffLength];
                fs = fileInf.OpenRead();
                strm = reqFTP.GetRequestStream();

                int contentLen = fs.Read(buff, 0, buffLength);
                while (contentLen != 0)
                {
                    strm.Write(buff, 0, contentLen);
                    contentLen = fs.Read(buff, 0, buffLength);
                }


            }
            catch (Exception ex)
            {
                if (strm != null)
                {
                    strm.Flush();
                    strm.Close();
                }
                if (fs != null)
                {
                    fs.Flush();
                    fs.Close();
                }
                throw ex;
            }
            strm.Flush();
            strm.Close();
            fs.Flush();
            fs.Close();

        }
    }
}
