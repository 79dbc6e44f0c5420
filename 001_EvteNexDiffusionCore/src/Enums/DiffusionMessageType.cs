using System;

namespace EvteNex.DiffusionCore.Enums
{
    /// <summary>
    /// Defines the different message types that Diffusion supports. 
    /// </summary>
    [Flags]
    public enum DiffusionMessageType : byte
    {
        Unknown = 0,
        Load = 20,
        Delta = 21,
        TopicAdd = 22,
        TopicRemove = 23,
        PingServer = 24,
        PingClient = 25,
        Credentials = 26,
        CredentialsRejected = 27,
        Abort = 28,
        Close = 29,
        LoadAck = 30,
        DeltaAck = 31,
        Ack = 32,
        Fetch = 33,
        FetchReply = 34,
        TopicStatus = 35,

        /*
         * An additional Command bit-flag to the existing topic-message bits.
         * Used to identify messages that are to be transported using the registered
         * command topic handler for the topic in the command topic branch,
         * that matches the name of the messages topic
         * 
         * The command topic handler is responsible for processing the message
         */
        Command = 36,
        CommandLoad = 40,
        CommandNotification = 41,

        [Obsolete("This enum option will be removed in future versions. There is no replacement available.", false)]
        CancelFragmented = 48,
     
        [Obsolete("This enum option will be removed in future versions. There is no replacement available.", false)]
        LoadFragmented = 50,
    
        [Obsolete("This enum option will be removed in future versions. There is no replacement available.", false)]
        DeltaFragmented = 51,

        [Obsolete("This enum option will be removed in future versions. There is no replacement available.", false)]
        FetchReplyFragmented = 52, // fragmentation of paged load messages

        ClientLoad = 60,
        ClientDelta = 61,
        ClientDeltaExclusive = 62, // client internal to server messaging, not for use by clients
        ClientDeltaExpedited = 63,

        [Obsolete("This enum option will be removed in future versions. There is no replacement available.", false)]
        FragmentedMask = 64,

        ClientSubscribed = 70,
        ClientClosed = 72,
        ClientUnsubscribed = 73,
        ClientConnected = 74,
        ClientInvalidSubscription = 75,
        ClientResolved = 76,
        PublisherStarted = 77,
        PublisherStopped = 78,
        ClientQueueThreshold = 79
    }
}
