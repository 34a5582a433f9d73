/*
 * Manages a VISA connection to an instrument and does all instrument I/O through the one session
 * handle it keeps. ConnectVISA must succeed before any other member is used; CloseVisa releases
 * the session and resource manager and sets both back to -1. ConnectVISA first opens the
 * descriptor as given. If that fails, it searches the resources matching "?*INSTR" for one whose
 * "::"-separated fields contain the descriptor. Connection failures return false, or throw when
 * ThrowExceptions is set. Clear, ReadSTB and the read and write methods throw on any negative VISA
 * status.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace Keysight.FirmwareUpdate
{
    public class VisaIO : IO
    {
        #region VisaIO

        #region Fields

        /// <summary>
        /// Handle from viOpenDefaultRM; -1 means no resource manager is open.
        /// </summary>
        private int resourceManager;
        /// <summary>
        /// Handle of the open instrument session that every I/O member uses; -1 means not
        /// connected.
        /// </summary>
        private int session;
        /// <summary>
        /// Status of the most recent VISA call made by ConnectVISA, ReadSTB or the read and write
        /// methods; a negative value is treated as failure.
        /// </summary>
        private int viError;

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Starting both handles at -1 tells ConnectVISA that it has nothing to close on the first
        /// connect.
        /// </summary>
        public VisaIO()
        {
            resourceManager = -1;
            session = -1;
        }

        #endregion

        /// <summary>
        /// connectTimeoutMS is only passed to viOpen as its open timeout; receiveTimeoutMS becomes
        /// the session's I/O timeout once the connection succeeds. Returns true only when a session
        /// is open.
        /// </summary>
        public bool ConnectVISA(string resourceDescriptor, int connectTimeoutMS, int receiveTimeoutMS)
        {
            int count;
            int deviceList;
            StringBuilder resourceString;
            StringBuilder errorString;

            try
            {
                // Calling ConnectVISA again on a connected object first closes the handles from
                // the earlier connection, so they are not leaked.
                if (this.session != -1)
                    visa32.viClose(this.session);

                if (this.resourceManager != -1)
                    visa32.viClose(this.resourceManager);

                // Open the resource manager
                this.viError = visa32.viOpenDefaultRM(out this.resourceManager);
                if (this.viError < 0)
                {
                    if (ThrowExceptions) throw new Exception(String.Format("Unable to connect to {0}.", resourceDescriptor));
                    return false;
                }

                // Open a session to the instrument
                this.viError = visa32.viOpen(this.resourceManager, resourceDescriptor, 0, connectTimeoutMS, out this.session);
                // The exact-descriptor open failed, so this branch searches the system's
                // instrument resources for one that contains the descriptor.
                if (this.viError < 0)
                {
                    // The exact resource descriptor string may not have been entered. Use valid alias(s) instead ("GPIB?*INSTR")
                    resourceString = new StringBuilder(512);

                    // Find how many VISA aliases are on the system
                    this.viError = visa32.viFindRsrc(this.resourceManager, "?*INSTR", out deviceList, out count, resourceString);
                    if (this.viError < 0)
                    {
                        visa32.viClose(this.resourceManager);
                        if (ThrowExceptions) throw new Exception(String.Format("Unable to connect to {0}.", resourceDescriptor));
                        return false;
                    }

                    // Find which alias is the instrument that we're looking for. The address must be
                    // whole "::" fields of it, such as a serial number: "GPIB0::2" is not
                    // "GPIB0::22".
                    if (("::" + resourceString + "::").Contains("::" + resourceDescriptor + "::"))
                    {
                        this.viError = visa32.viOpen(this.resourceManager, resourceString.ToString(), 0, connectTimeoutMS, out this.session);
                        // viStatusDesc turns the failing status code into readable text for the
                        // exception message.
                        if (this.viError < 0)
                        {
                            errorString = new StringBuilder(256);
                            visa32.viStatusDesc(this.resourceManager, this.viError, errorString);
                            if (ThrowExceptions) throw new Exception(String.Format("Unable to connect to {0}.\r\n{1}", resourceDescriptor, errorString));
                            return false;
                        }
                    }
                    else
                    {
                        // viFindRsrc already placed the first match in resourceString, so only
                        // count - 1 more are fetched. For example, count = 3 gives n = 2 and 1,
                        // which is two viFindNext calls. With count of 1 there is no other
                        // candidate: the one viFindNext call fails, and so does the method.
                        for (int n = Math.Max(count - 1, 1); n > 0; n--)
                        {
                            // Each call overwrites resourceString with the next resource found by
                            // the search started in viFindRsrc.
                            this.viError = visa32.viFindNext(deviceList, resourceString);
                            if (this.viError < 0)
                            {
                                visa32.viClose(this.resourceManager);
                                if (ThrowExceptions) throw new Exception(String.Format("Unable to connect to {0}.", resourceDescriptor));
                                return false;
                            }

                            // The same whole-field test as for the first match. For example,
                            // descriptor "2" matches "GPIB0::2::INSTR" but not "GPIB0::22::INSTR".
                            if (("::" + resourceString + "::").Contains("::" + resourceDescriptor + "::"))
                            {
                                this.viError = visa32.viOpen(this.resourceManager, resourceString.ToString(), 0, connectTimeoutMS, out this.session);
                                if (this.viError < 0)
                                {
                                    errorString = new StringBuilder(256);
                                    visa32.viStatusDesc(this.resourceManager, this.viError, errorString);
                                    visa32.viClose(this.resourceManager);
                                    if (ThrowExceptions) throw new Exception(String.Format("Unable to connect to {0}.\r\n{1}", resourceDescriptor, errorString));
                                    return false;
                                }
                                // A successful open stops the search, so the session is always the
                                // first matching resource.
                                break;
                            }

                            // n is 1 on the last pass, so getting here means no resource found by
                            // the search matched.
                            if (n == 1)
                            {
                                visa32.viClose(this.resourceManager);
                                if (ThrowExceptions) throw new Exception(String.Format("Unable to connect to {0}.", resourceDescriptor));
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Messages that already begin "Unable to connect" are rethrown unchanged so they
                // are not wrapped twice; any other error is wrapped with the descriptor.
                if (ThrowExceptions)
                {
                    if (e.Message.Contains("Unable to connect"))
                        throw e;
                    else
                        throw new Exception(String.Format("Unable to connect to {0}.\r\n{1}", resourceDescriptor, e.Message));
                }
                return false;
            }

            // The stored string is the descriptor the caller passed, even when the session was
            // opened on a matching resource name found by the search.
            this.ConnectionString = resourceDescriptor;

            // VI_ATTR_TMO_VALUE is the same attribute that the Timeout property reads and writes.
            visa32.viSetAttribute(this.session, visa32.VI_ATTR_TMO_VALUE, receiveTimeoutMS);

            short intfType = 0;
            short intfNum = 0;
            StringBuilder resourceClass = new StringBuilder(100);
            StringBuilder expandedName = new StringBuilder(100);
            StringBuilder alias = new StringBuilder(100);
            // The status returned here is ignored. Only expandedName is used, to decide whether to
            // turn on read termination.
            visa32.viParseRsrcEx(this.resourceManager, resourceDescriptor, ref intfType, ref intfNum, resourceClass, expandedName, alias);
            // This attribute is set only when the expanded resource name contains "socket", in any
            // letter case.
            if (expandedName.ToString().ToLower().Contains("socket"))
                visa32.viSetAttribute(this.session, visa32.VI_ATTR_TERMCHAR_EN, 1);

            return true;
        }

        /// <summary>
        /// VISA stores VI_ATTR_SEND_END_EN as a byte, so the getter maps any nonzero value to true
        /// and the setter writes true as 1. Neither call checks the VISA status.
        /// </summary>
        public bool SendEndEnabledVisa
        {
            get
            {
                byte val = 0;
                visa32.viGetAttribute(this.session, visa32.VI_ATTR_SEND_END_EN, out val);
                return Convert.ToBoolean(val);
            }
            set
            {
                visa32.viSetAttribute(this.session, visa32.VI_ATTR_SEND_END_EN, Convert.ToByte(value));
            }
        }

        /// <summary>
        /// Milliseconds, held in VI_ATTR_TMO_VALUE. ConnectVISA first sets it from
        /// receiveTimeoutMS. Errors from the get and set calls are not reported.
        /// </summary>
        public int Timeout
        {
            get
            {
                int timeout = 0;
                visa32.viGetAttribute(this.session, visa32.VI_ATTR_TMO_VALUE, out timeout);
                return timeout;
            }
            set
            {
                visa32.viSetAttribute(this.session, visa32.VI_ATTR_TMO_VALUE, value);
            }
        }

        /// <summary>
        /// The session is closed before the resource manager that owns it. Both handles go back to
        /// -1 so that a later ConnectVISA does not close them again.
        /// </summary>
        public void CloseVisa()
        {
            visa32.viClose(this.session);
            this.session = -1;

            visa32.viClose(this.resourceManager);
            this.resourceManager = -1;
        }

        /// <summary>
        /// Sends a VISA device clear to the instrument. The status goes only into the exception
        /// message, not into viError.
        /// </summary>
        public void Clear()
        {
            int result = visa32.viClear(session);
            if (result < 0)
                throw new Exception(String.Format("Error clearing the instrument: viError = {0}", result));
        }

        /// <summary>
        /// Returns the status byte as a decimal string; for example, a status byte of 16 gives
        /// "16".
        /// </summary>
        public string ReadSTB()
        {
            short result = 0;
            this.viError = visa32.viReadSTB(this.session, ref result);
            if (this.viError < 0)
                throw new Exception(String.Format("Error reading STB from instrument: viError = {0}", this.viError));

            return result.ToString();
        }

        public void WriteString(string cmd)
        {
            // Encoding.Default depends on the platform, so non-ASCII characters in cmd may not
            // encode the same way everywhere.
            byte[] buffer = Encoding.Default.GetBytes(cmd);
            int bytes = 0;
            this.viError = visa32.viWrite(this.session, buffer, buffer.Length, out bytes);
            // A short write throws even when the status is not negative, so the caller never ends
            // up with a partly sent command.
            if ((bytes != buffer.Length) || (this.viError < 0))
                throw new Exception(String.Format("Error writing string to the instrument: viError = {0}", this.viError));
        }

        /// <summary>
        /// Writes the first count bytes of buffer; count must not exceed the buffer's length.
        /// </summary>
        public void Write(ref byte[] buffer, int count)
        {
            int bytes = 0;
            this.viError = visa32.viWrite(this.session, buffer, count, out bytes);
            if ((bytes != count) || (this.viError < 0))
                throw new Exception(String.Format("Error writing to instrument: viError = {0}", this.viError));
        }

        public string ReadString(int count)
        {
            int bytes = 0;
            byte[] buffer = new byte[count];
            // count is the maximum number of bytes to read; a shorter read is accepted, and only a
            // negative status throws.
            this.viError = visa32.viRead(this.session, buffer, count, out bytes);
            if (this.viError < 0)
                throw new Exception(String.Format("Error reading from instrument: viError = {0}", this.viError));

            string result = Encoding.Default.GetString(buffer);
            // Only the first bytes characters are kept, which drops the unused zero-filled tail of
            // the buffer.
            return result.Substring(0, bytes);
        }

        public byte[] Read(int count)
        {
            int bytes = 0;
            byte[] buffer = new byte[count];
            this.viError = visa32.viRead(this.session, buffer, count, out bytes);
            // Unlike ReadString, Read requires exactly count bytes; for example, getting 10 of 16
            // bytes throws even if the status is a success.
            if ((bytes != count) || (this.viError < 0))
                throw new Exception(String.Format("Error reading from instrument: viError = {0}", this.viError));

            return buffer;
        }
    }
}
