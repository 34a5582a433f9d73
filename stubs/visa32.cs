// Stand-in for the VISA library binding (visa32), which these machines cannot have: only the
// members VisaIO calls. The INSTR resources of instruments.txt open simulated instruments in this
// process; TCPIP<n>::<host>::<port>::SOCKET resources open real TCP connections.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Keysight.FirmwareUpdate
{
    internal static class visa32
    {
        public const int VI_SUCCESS = 0;
        public const int VI_ERROR_INV_OBJECT = unchecked((int)0xBFFF000E);
        public const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);
        public const int VI_ERROR_TMO = unchecked((int)0xBFFF0015);
        public const int VI_ERROR_NSUP_ATTR = unchecked((int)0xBFFF001D);
        public const int VI_ERROR_IO = unchecked((int)0xBFFF003E);
        public const int VI_ATTR_SEND_END_EN = 0x3FFF0016;
        public const int VI_ATTR_TMO_VALUE = 0x3FFF001A;
        public const int VI_ATTR_TERMCHAR_EN = 0x3FFF0038;

        private static readonly Dictionary<int, string> descriptions = new Dictionary<int, string>
        {
            { VI_SUCCESS, "Operation completed successfully." },
            { VI_ERROR_INV_OBJECT, "The given session or object reference is invalid." },
            { VI_ERROR_RSRC_NFOUND, "Insufficient location information or resource not present in the system." },
            { VI_ERROR_TMO, "Timeout expired before operation completed." },
            { VI_ERROR_NSUP_ATTR, "The specified attribute is not defined by the referenced session." },
            { VI_ERROR_IO, "Could not perform operation because of I/O error." }
        };

        private static readonly Regex socketName = new Regex(@"^TCPIP\d*::(.+)::(\d+)::SOCKET$", RegexOptions.IgnoreCase);

        /// <summary>
        /// A resource manager, a find list or an instrument session.
        /// </summary>
        private class Session
        {
            public SimulatedInstrument Instrument;
            public TcpClient Socket;
            public Queue<string> Found;
            public Dictionary<int, int> Attributes = new Dictionary<int, int>
            {
                { VI_ATTR_TMO_VALUE, 2000 }, { VI_ATTR_SEND_END_EN, 1 }, { VI_ATTR_TERMCHAR_EN, 0 }
            };
        }

        private static readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();
        private static int nextHandle = 1;
        private static List<SimulatedInstrument> bench;

        /// <summary>
        /// The instruments of instruments.txt, one object each for the life of the process.
        /// </summary>
        private static List<SimulatedInstrument> Bench
        {
            get
            {
                if (bench == null)
                    bench = SimulatedInstrument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "instruments.txt"));
                return bench;
            }
        }

        private static int Add(Session session)
        {
            sessions[nextHandle] = session;
            return nextHandle++;
        }

        /// <summary>
        /// The session of vi when it is open on an instrument, else null.
        /// </summary>
        private static Session Device(int vi)
        {
            Session session;
            sessions.TryGetValue(vi, out session);
            return session != null && (session.Instrument != null || session.Socket != null) ? session : null;
        }

        /// <summary>
        /// Sessions opened from this manager stay open when it is closed. In real VISA, closing a
        /// resource manager also closes the sessions opened through it.
        /// </summary>
        public static int viOpenDefaultRM(out int sesn)
        {
            sesn = Add(new Session());
            return VI_SUCCESS;
        }

        /// <summary>
        /// The mode argument and the manager session are ignored here. For INSTR resources the
        /// timeout is ignored too, since only resources listed in instruments.txt can open.
        /// </summary>
        public static int viOpen(int sesn, string viDesc, int mode, int timeout, out int vi)
        {
            vi = 0;
            Match socket = socketName.Match(viDesc);
            if (socket.Success)
            {
                TcpClient client = new TcpClient();
                IAsyncResult connecting = client.BeginConnect(socket.Groups[1].Value, int.Parse(socket.Groups[2].Value), null, null);
                if (!connecting.AsyncWaitHandle.WaitOne(timeout) || !client.Connected)
                {
                    client.Close();
                    return VI_ERROR_RSRC_NFOUND;
                }
                client.NoDelay = true;
                vi = Add(new Session { Socket = client });
                return VI_SUCCESS;
            }
            SimulatedInstrument instrument = Bench.Find(i => i.Resource.EndsWith("::INSTR", StringComparison.OrdinalIgnoreCase)
                && i.Resource.Equals(viDesc, StringComparison.OrdinalIgnoreCase));
            if (instrument == null)
                return VI_ERROR_RSRC_NFOUND;
            vi = Add(new Session { Instrument = instrument });
            return VI_SUCCESS;
        }

        /// <summary>
        /// Lists the bench's resources matching expr ('?' one character, '*' any run) and gives
        /// the first.
        /// </summary>
        public static int viFindRsrc(int sesn, string expr, out int vi, out int retCount, StringBuilder desc)
        {
            // Only '?' and '*' are translated, and '*' matches any run by itself. In VISA's
            // expression syntax, '*' repeats the preceding item, so "?*" is how VISA matches any
            // run. That form also works here.
            Regex pattern = new Regex("^" + Regex.Escape(expr).Replace(@"\?", ".").Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
            Queue<string> found = new Queue<string>();
            foreach (SimulatedInstrument instrument in Bench)
            {
                if (pattern.IsMatch(instrument.Resource))
                    found.Enqueue(instrument.Resource);
            }
            vi = 0;
            retCount = found.Count;
            if (found.Count == 0)
                return VI_ERROR_RSRC_NFOUND;
            vi = Add(new Session { Found = found });
            return viFindNext(vi, desc);
        }

        public static int viFindNext(int vi, StringBuilder desc)
        {
            Session session;
            if (!sessions.TryGetValue(vi, out session) || session.Found == null)
                return VI_ERROR_INV_OBJECT;
            if (session.Found.Count == 0)
                return VI_ERROR_RSRC_NFOUND;
            desc.Clear().Append(session.Found.Dequeue());
            return VI_SUCCESS;
        }

        public static int viClose(int vi)
        {
            Session session;
            if (!sessions.TryGetValue(vi, out session))
                return VI_ERROR_INV_OBJECT;
            if (session.Socket != null)
                session.Socket.Close();
            sessions.Remove(vi);
            return VI_SUCCESS;
        }

        public static int viStatusDesc(int vi, int status, StringBuilder desc)
        {
            string text;
            desc.Clear().Append(descriptions.TryGetValue(status, out text) ? text : "Unknown status " + status);
            return VI_SUCCESS;
        }

        /// <summary>
        /// Only the three attributes in Session.Attributes are accepted. Any other attribute gives
        /// VI_ERROR_NSUP_ATTR, whereas real VISA defines many more.
        /// </summary>
        public static int viSetAttribute(int vi, int attrName, int attrValue)
        {
            Session session = Device(vi);
            if (session == null)
                return VI_ERROR_INV_OBJECT;
            if (!session.Attributes.ContainsKey(attrName))
                return VI_ERROR_NSUP_ATTR;
            session.Attributes[attrName] = attrValue;
            return VI_SUCCESS;
        }

        public static int viSetAttribute(int vi, int attrName, byte attrValue)
        {
            return viSetAttribute(vi, attrName, (int)attrValue);
        }

        public static int viGetAttribute(int vi, int attrName, out int attrValue)
        {
            attrValue = 0;
            Session session = Device(vi);
            if (session == null)
                return VI_ERROR_INV_OBJECT;
            return session.Attributes.TryGetValue(attrName, out attrValue) ? VI_SUCCESS : VI_ERROR_NSUP_ATTR;
        }

        public static int viGetAttribute(int vi, int attrName, out byte attrValue)
        {
            int value;
            int status = viGetAttribute(vi, attrName, out value);
            attrValue = (byte)value;
            return status;
        }

        /// <summary>
        /// Fills interface type and number, the resource class and the full resource name; no
        /// aliases exist here.
        /// </summary>
        public static int viParseRsrcEx(int sesn, string rsrcName, ref short intfType, ref short intfNum, StringBuilder rsrcClass, StringBuilder expandedUnaliasedName, StringBuilder aliasIfExists)
        {
            Match name = Regex.Match(rsrcName, @"^(GPIB|ASRL|TCPIP|USB)(\d*)::.*::(\w+)$", RegexOptions.IgnoreCase);
            if (!name.Success)
                return VI_ERROR_RSRC_NFOUND;
            intfType = (short)(Array.IndexOf(new[] { "GPIB", "VXI", "GPIB-VXI", "ASRL", "PXI", "TCPIP", "USB" }, name.Groups[1].Value.ToUpper()) + 1);
            intfNum = name.Groups[2].Value == "" ? (short)0 : short.Parse(name.Groups[2].Value);
            rsrcClass.Clear().Append(name.Groups[3].Value.ToUpper());
            expandedUnaliasedName.Clear().Append(rsrcName);
            aliasIfExists.Clear();
            return VI_SUCCESS;
        }

        /// <summary>
        /// A device clear; a raw socket has none, so what waits unread there is dropped.
        /// </summary>
        public static int viClear(int vi)
        {
            Session session = Device(vi);
            if (session == null)
                return VI_ERROR_INV_OBJECT;
            if (session.Instrument != null)
            {
                session.Instrument.DeviceClear();
                return VI_SUCCESS;
            }
            NetworkStream stream = session.Socket.GetStream();
            while (stream.DataAvailable)
                stream.ReadByte();
            return VI_SUCCESS;
        }

        public static int viReadSTB(int vi, ref short status)
        {
            Session session = Device(vi);
            if (session == null)
                return VI_ERROR_INV_OBJECT;
            if (session.Instrument != null)
            {
                status = (short)session.Instrument.StatusByte;
                return VI_SUCCESS;
            }
            byte[] query = Encoding.ASCII.GetBytes("*STB?\n");
            byte[] reply = new byte[32];
            int count;
            int result = viWrite(vi, query, query.Length, out count);
            if (result == VI_SUCCESS)
                result = ReadSocket(session, reply, reply.Length, true, out count);
            if (result == VI_SUCCESS)
                status = short.Parse(Encoding.ASCII.GetString(reply, 0, count).Trim());
            return result;
        }

        public static int viWrite(int vi, byte[] buffer, int count, out int retCount)
        {
            retCount = 0;
            Session session = Device(vi);
            if (session == null)
                return VI_ERROR_INV_OBJECT;
            try
            {
                if (session.Instrument != null)
                    session.Instrument.Receive(buffer, count, null);
                else
                    session.Socket.GetStream().Write(buffer, 0, count);
            }
            catch (IOException)
            {
                return VI_ERROR_IO;
            }
            retCount = count;
            return VI_SUCCESS;
        }

        public static int viRead(int vi, byte[] buffer, int count, out int retCount)
        {
            retCount = 0;
            Session session = Device(vi);
            if (session == null)
                return VI_ERROR_INV_OBJECT;
            if (session.Socket != null)
                return ReadSocket(session, buffer, count, session.Attributes[VI_ATTR_TERMCHAR_EN] != 0, out retCount);
            // For a simulated instrument, VI_ATTR_TMO_VALUE and the termination character are not
            // used. When nothing waits, VI_ERROR_TMO comes back at once instead of after the
            // timeout as in real VISA.
            byte[] reply = session.Instrument.Read(count);
            if (reply == null)
                return VI_ERROR_TMO;
            reply.CopyTo(buffer, 0);
            retCount = reply.Length;
            return VI_SUCCESS;
        }

        /// <summary>
        /// Reads count bytes, or up to the first \n when stopAtNewline is set, within the session's
        /// timeout.
        /// </summary>
        private static int ReadSocket(Session session, byte[] buffer, int count, bool stopAtNewline, out int retCount)
        {
            retCount = 0;
            session.Socket.ReceiveTimeout = session.Attributes[VI_ATTR_TMO_VALUE];
            NetworkStream stream = session.Socket.GetStream();
            try
            {
                while (retCount < count)
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        return VI_ERROR_IO;
                    buffer[retCount++] = (byte)b;
                    if (stopAtNewline && b == '\n')
                        break;
                }
            }
            catch (IOException)
            {
                return VI_ERROR_TMO;
            }
            return VI_SUCCESS;
        }
    }
}
