namespace Keysight.FirmwareUpdate
{
    /// <summary>
    /// The I/O library a connection goes through.
    /// </summary>
    public enum IOLibrary
    {
        NotSet,
        VISA,
        Sockets
    }

    /// <summary>
    /// Whether a socket connection uses the hostname or the IP address.
    /// </summary>
    public enum TCPIPPreference
    {
        Hostname,
        IP
    }
}
