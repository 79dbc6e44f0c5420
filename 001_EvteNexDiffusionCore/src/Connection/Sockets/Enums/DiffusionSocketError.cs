/*
 * Lists socket error codes under their own names, and each value equals the
 * System.Net.Sockets.SocketError member with the same meaning, so an integer cast converts between
 * the two. C# does not check enum casts, so an unlisted code becomes an unnamed value.
 */
namespace EvteNex.DiffusionCore.Connection.Sockets.Enums
{
    /// <summary>
    /// Defines the socket errors that are specific to the Diffusion API scope.
    /// </summary>
    public enum DiffusionSocketError
    {
        /// <summary>
        /// SocketError is the only negative value, so a check written as value &gt; 0 misses it.
        /// </summary>
        SocketError = -1,
        Success = 0,
        OperationAborted = 995,
        IoPending = 997,
        Interrupted = 10004,
        AccessDenied = 10013,
        Fault = 10014,
        InvalidArgument = 10022,
        TooManyOpenSockets = 10024,
        WouldBlock = 10035,
        InProgress = 10036,
        AlreadyInProgress = 10037,
        NotSocket = 10038,
        DestinationAddressRequired = 10039,
        MessageSize = 10040,
        ProtocolType = 10041,
        ProtocolOption = 10042,
        ProtocolNotSupported = 10043,
        SocketNotSupported = 10044,
        OperationNotSupported = 10045,
        ProtocolFamilyNotSupported = 10046,
        AddressFamilyNotSupported = 10047,
        AddressAlreadyInUse = 10048,
        AddressNotAvailable = 10049,
        NetworkDown = 10050,
        NetworkUnreachable = 10051,
        NetworkReset = 10052,
        ConnectionAborted = 10053,
        ConnectionReset = 10054,
        NoBufferSpaceAvailable = 10055,
        IsConnected = 10056,
        NotConnected = 10057,
        Shutdown = 10058,
        TimedOut = 10060,
        ConnectionRefused = 10061,
        HostDown = 10064,
        HostUnreachable = 10065,
        ProcessLimit = 10067,
        SystemNotReady = 10091,
        VersionNotSupported = 10092,
        NotInitialized = 10093,
        Disconnecting = 10101,
        TypeNotFound = 10109,
        /// <summary>
        /// Codes 11001 to 11004 come from host name resolution, apart from the 10000-range socket
        /// codes.
        /// </summary>
        HostNotFound = 11001,
        TryAgain = 11002,
        NoRecovery = 11003,
        NoData = 11004
    }
}
