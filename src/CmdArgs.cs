/*
 * Holds the connection type, connection address, firmware file location and quiet-mode flag for an
 * update, and sorts the connection type into a LAN or a VISA path. The three-argument constructor
 * always leaves quiet mode off, while the four-argument one parses it from text. Both checks
 * ignore case, and a type matching neither list makes both return false.
 */
using System;

namespace Keysight.FirmwareUpdate
{
    class CmdArgs
    {
        private string _connectionType;
        private string _connectionAddr;
        private string _fileLocation;
        private bool _isQuietMode;

        public CmdArgs(string connectionType, string connectionAddr, string fileLocation)
        {
            _connectionType = connectionType;
            _connectionAddr = connectionAddr;
            _fileLocation = fileLocation;
            _isQuietMode = false;
        }

        public CmdArgs(string connectionType, string connectionAddr, string fileLocation, string isQuietMode)
        {
            _connectionType = connectionType;
            _connectionAddr = connectionAddr;
            _fileLocation = fileLocation;
            // Quiet mode turns on only for "1" or "true" in any casing, so "yes" or "0" leave it
            // off; isQuietMode must not be null.
            if (isQuietMode.Equals("1") || isQuietMode.ToLower().Equals("true"))
                _isQuietMode = true;
            else
                _isQuietMode = false;
        }

        public string connectionType
        {
            get { return _connectionType; }
            set { _connectionType = value; }
        }

        public string connectionAddress
        {
            get { return _connectionAddr; }
            set { _connectionAddr = value; }
        }

        public string fileLocation
        {
            get { return _fileLocation; }
            set { _fileLocation = value; }
        }

        public bool isQuietMode
        {
            get { return _isQuietMode; }
            set { _isQuietMode = value; }
        }

        public bool isLANUpdate()
        {
            // "lan" or "sockets" in any casing counts as LAN; the connection type must be
            // non-null.
            if (_connectionType.ToLower().Equals("lan") || _connectionType.ToLower().Equals("sockets"))
                return true;
            else
                return false;
        }

        public bool isVisaUpdate()
        {
            // "usb", "gpib" and "visa" all share the VISA path, compared case-insensitively.
            if (_connectionType.ToLower().Equals("usb") ||
                _connectionType.ToLower().Equals("gpib") ||
                _connectionType.ToLower().Equals("visa"))
                return true;
            else
                return false;
        }
    }
}
