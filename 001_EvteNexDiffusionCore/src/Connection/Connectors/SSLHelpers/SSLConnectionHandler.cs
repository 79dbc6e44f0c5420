/*
 * Drives one client connection over TLS: DoHandshake wraps the connector's TCP stream in an
 * SslStream, authenticates against the configured host, then sends a registration buffer and waits
 * for one reply, bounded by a timer. When the connector verifies that reply, the handler marks
 * itself connected, starts a chain of asynchronous reads that raises DataReceived for each chunk,
 * and tells the message handler the server is connected. Failures before that point go to
 * MessageHandler.ServerConnectionAttemptFailed, while failures after it close the stream and raise
 * ServerDisconnected. Writes go either straight to the SslStream or through a 2048-byte buffered
 * wrapper that EndWrite flushes. A streamClosing flag shared by Close and the read loop stops a
 * second close and stops new reads once closing has begun.
 */
#region
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection.Interfaces;
using EvteNex.DiffusionCore.ExtensionMethods;
using EvteNex.DiffusionCore.Logging;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.PropertyHandlers;
#endregion

namespace EvteNex.DiffusionCore.Connection.Connectors.SSLHelpers
{
  /// <summary>
  /// Handles the asynchronous loop for an SSL connection
  /// </summary>
  internal class SSLConnectionHandler
  {
    /// <summary>
    /// Doubled connection timeout in milliseconds, used as the wait limit for the registration
    /// reply; for example a ConnectionTimeout of 5000 gives 10000.
    /// </summary>
    private readonly int theReadTimeout;
    private readonly IServerDetails theServerDetails;
    private readonly ISSLConnector theSslConnector;

    /// <summary>
    /// Set true only after the registration reply is verified; the timeout callback checks it and
    /// does nothing once it is set.
    /// </summary>
    private bool sslConnectComplete;
    /// <summary>
    /// Set by the first Close call; later Close calls return at once, and DoAsyncRead stops issuing
    /// reads once it is true.
    /// </summary>
    private bool streamClosing;

    #region Attributes

    /// <summary>
    /// Wraps theStream with a 2048-byte buffer; it is created only after authentication succeeds,
    /// so it is null before then, and only fast writes and EndWrite use it.
    /// </summary>
    private BufferedStream theBufferedStream;

    /// <summary>
    /// Kept from DoHandshake so DoRegistration can build the registration buffer from it.
    /// </summary>
    private string[] theHandshakeData;
    private SslStream theStream;

    #endregion

    #region Constructors

    /// <summary>
    /// Creates a new instance of <see cref="SSLConnectionHandler"/>
    /// </summary>
    /// <param name="sslConnector">The calling <see cref="ISSLConnector"/>.</param>
    /// <param name="serverDetails">The underlying server details.</param>
    public SSLConnectionHandler( ISSLConnector sslConnector, IServerDetails serverDetails )
    {
      // Attach the task scheduler to handle any unobserved exceptions.
      TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;

      streamClosing    = false;
      theSslConnector  = sslConnector;
      theServerDetails = serverDetails;

      // as the connection timeout is going to be checked locally
      // after server side timeout kill off the connection
      theReadTimeout = theServerDetails.ConnectionTimeout * 2;
    }
    #endregion

    private void TaskSchedulerOnUnobservedTaskException( object sender,
                                                         UnobservedTaskExceptionEventArgs args )
    {
      // Marks any unobserved task exception as observed, so faulted tasks whose exceptions nobody
      // reads do not escalate when collected; each instance attaches its own handler to this
      // process-wide static event.
      args.SetObserved();
    }

    #region Properties

    /// <summary>
    /// Checks whether or not the underlying client <see cref="TcpClient"/> is connected.
    /// </summary>
    public bool IsConnected { get; set; }

    /// <summary>
    /// The underlying client <see cref="IDiffusionClientConnector"/>.
    /// </summary>
    private IDiffusionClientConnector ClientConnector
    {
      get
      {
        return theSslConnector.ClientConnector;
      }
    }

    /// <summary>
    /// The underlying <see cref="ISyncMessageHandler"/>.
    /// </summary>
    private ISyncMessageHandler MessageHandler
    {
      get
      {
        return theSslConnector.MessageHandler;
      }
    }

    #endregion

    #region Events

    /// <summary>
    /// Occurs when there is data in the stream to be read.
    /// </summary>
    public event EventHandler<SslResponseCompleteEventArgs> DataReceived;

    /// <summary>
    /// Occurs when the server issues a close command.
    /// </summary>
    public event EventHandler<ServerClosedEventArgs> ServerDisconnected;

    #endregion

    /// <summary>
    /// Handles the stream handshake.
    /// </summary>
    public void DoHandshake( params string[] handshakeData )
    {
      theHandshakeData = handshakeData;

      try
      {
        // leaveInnerStreamOpen is false, so closing or disposing the SslStream also closes the
        // connector's network stream; a validation callback from the server details takes
        // precedence over ValidateServerCertificate.
        theStream =
          new SslStream(
            theSslConnector.Client.GetStream(),
            false,
            theServerDetails.RemoteCertificateValidationCallback
              ?? ValidateServerCertificate,
            theServerDetails.LocalCertificateSelectionCallback )
          { ReadTimeout = theServerDetails.ConnectionTimeout * 2 };

        // "Authenticate" simply checks that the stream is in a writable state.
        theStream.AuthenticateAsClient( theServerDetails.Host );
        LogService.Info( "Stream authenticated: " + theStream.IsAuthenticated );

        // A failed authentication normally throws, so both this else branch and the catch below
        // report a failed attempt rather than a disconnect, because the connection was never
        // established.
        if( theStream.IsAuthenticated )
        {
          // Fast writes go through this buffer and reach the server only when it fills or when
          // EndWrite flushes it.
          theBufferedStream = new BufferedStream( theStream, 2048 );

          // DoRegistration returns as soon as the write is started; the outcome arrives later on
          // thread-pool continuations.
          DoRegistration( theStream );
        }
        else
        {
          LogService.Error( "Unable to authenticate client." );

          MessageHandler.ServerConnectionAttemptFailed( new ServerClosedEventArgs(
                                                          theServerDetails,
                                                          new DiffusionConnectorState(
                                                            ServerConnectionState.Failed,
                                                            null,
                                                            "Failed to connect via SSL: authentication failed." ) ) );
        }
      }
      catch( Exception ex )
      {
        MessageHandler.ServerConnectionAttemptFailed( new ServerClosedEventArgs(
                                                        theServerDetails,
                                                        new DiffusionConnectorState(
                                                          ServerConnectionState.Failed,
                                                          null,
                                                          "Failed to connect via SSL: " + ex.Message ) ) );
      }
    }

    /// <summary>
    /// Starts the asynchronous receive loop.
    /// </summary>
    public void StartReceiveLoop()
    {
      DoAsyncRead();
    }


    /// <summary>
    /// Writes the supplied buffer to the underlying <see cref="SslStream"/>.
    /// </summary>
    /// <param name="bytes">The byte buffer to write.</param>
    public void WriteToStream( byte[] bytes )
    {
      // Writes made before the connector is connected, or after the stream stops accepting writes,
      // are dropped without an error.
      if( !ClientConnector.IsConnected
          || !theStream.CanWrite )
      {
        return;
      }

      try
      {
        if( APIProperties.FastWrites )
        {
          theBufferedStream.Write( bytes, 0, bytes.Length );
        }
        else
        {
          theStream.Write( bytes );
          theStream.Flush();
        }
      }
      catch( Exception ex )
      {
        LogService.Error( "Error writing to stream: " + ex.Message );

        // The stream is closed before ServerDisconnected is raised, so listeners already see
        // IsConnected as false.
        Close();

        ServerDisconnected.Raise( this, new ServerClosedEventArgs(
                                          theServerDetails,
                                          new DiffusionConnectorState(
                                            ServerConnectionState.Reset,
                                            null,
                                            "Error when sending message: " + ex.Message ) ) );
      }
    }

    /// <summary>
    /// Closes the underlying <see cref="SslStream"/>.
    /// </summary>
    public void Close()
    {
      LogService.Info( null );

      if( streamClosing )
      {
        return;
      }

      // IsConnected is cleared before any stream call, so it is false even if the flush or dispose
      // below throws.
      IsConnected = false;
      streamClosing = true;

      try
      {
        LogService.Info( "SslStream CLOSE" );

        // Flush sends any pending SslStream data before the close; any exception from these calls
        // is only logged.
        theStream.Flush();
        theStream.Close();

        LogService.Info( "SslStream DISPOSE" );

        theStream.Dispose();
      }
      catch( Exception ex )
      {
        LogService.Error( "Problem closing SslStream: " + ex.Message );
      }
    }

    /// <summary>
    /// Flush the stream.
    /// </summary>
    public void EndWrite()
    {
      theBufferedStream.Flush();
    }


    /// <summary>
    /// Used only when the server details supply no validation callback.
    /// </summary>
    private bool ValidateServerCertificate( object sender,
                                            X509Certificate certificate,
                                            X509Chain chain,
                                            SslPolicyErrors sslPolicyErrors )
    {
      // Accept the certificate only when no policy errors were reported.
      return sslPolicyErrors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Blocking operation for doing the registration.
    /// </summary>
    private void DoRegistration( SslStream stream )
    {
      LogService.Info( null );

      // The connector turns the stored handshake data into the bytes of the registration request.
      var buffer = theSslConnector.CreateSslRegistrationBuffer( theHandshakeData );
      var bytes  = buffer.Bytes;

      // Wraps the stream's Begin/End write pair as a Task so the reply read can be chained as a
      // continuation.
      var writeTask = Task.Factory.FromAsync(
        stream.BeginWrite,
        stream.EndWrite,
        bytes,
        0,
        bytes.Length,
        null );

      writeTask.ContinueWith( t =>
                          {
                            // This continuation runs whether or not the write succeeded, so the
                            // read of the reply is started either way.
                            var responseTask = HandleRegistrationResponse( stream );

                            // The returned task is itself a continuation that may still be
                            // pending, so this branch acts only if it is already faulted when
                            // checked; otherwise its own continuation handles success, failure and
                            // empty replies.
                            if( !responseTask.IsFaulted )
                            {
                              return;
                            }

                            ProcessTaskExceptions( writeTask, t );

                            Close();

                            MessageHandler.ServerConnectionAttemptFailed(
                              new ServerClosedEventArgs(
                                theServerDetails,
                                new DiffusionConnectorState(
                                  ServerConnectionState.Failed,
                                  SocketError.ConnectionRefused,
                                  "Connection failure when attempting registration." ) ) );
                          } );
    }

    private Task HandleRegistrationResponse( SslStream stream )
    {
      LogService.Info( null );

      var state = new SslClientState( stream );

      // One read into a fresh SslClientState buffer; only the bytes this single read returns are
      // treated as the reply.
      var responseTask = Task<int>.Factory.FromAsync(
        stream.BeginRead,
        stream.EndRead,
        state.Buffer,
        0,
        state.Buffer.Length,
        state );

      // Waits on the read's handle at most theReadTimeout milliseconds, once only; if the read has
      // not completed by then, ResponseTimeoutCallback is called with timedOut true and fails the
      // attempt.
      ThreadPool.RegisterWaitForSingleObject( ( ( IAsyncResult )responseTask ).AsyncWaitHandle,
                                              ResponseTimeoutCallback,
                                              state,
                                              theReadTimeout,
                                              true );

      return responseTask.ContinueWith( t =>
                                 {
                                   if( t.IsFaulted )
                                   {
                                     ProcessTaskExceptions( responseTask, t );

                                     if( t.Exception == null )
                                     {
                                       return;
                                     }

                                     foreach( var ex in t.Exception.Flatten().InnerExceptions )
                                     {
                                       LogService.Error( "Exception: " + ex.Message );
                                     }

                                     // A faulted read is handled as a disconnect through the
                                     // client connector, not as a failed attempt reported to the
                                     // message handler.
                                     ClientConnector.Disconnect( true, ServerConnectionState.Failed );

                                     return;
                                   }

                                   // A zero-byte or unreadable reply closes the stream and is
                                   // reported as a failed attempt.
                                   if( t.Result <= 0
                                       || !stream.CanRead )
                                   {
                                     FailAttempt( "Failed to connect via SSL; no initial response received." );

                                     return;
                                   }

                                   var buffer = new ByteBuffer(
                                     state.Buffer,
                                     t.Result );
                                   LogService.Info( "Response received: " + buffer );

                                   if( theSslConnector.VerifyInitialResponse( buffer ) )
                                   {
                                     // Socket notifications are turned off once the SSL path owns
                                     // the connection, and sslConnectComplete is set before the
                                     // receive loop starts so that a later timeout callback does
                                     // nothing.
                                     theSslConnector.SocketHandler.AllowSocketNotifications = false;

                                     sslConnectComplete = IsConnected = true;

                                     StartReceiveLoop();

                                     // The receive loop is already running by the time the message
                                     // handler is told of the connection.
                                     MessageHandler.ServerConnected();
                                   }
                                   else
                                   {
                                     FailAttempt( "Failed to connect via SSL; failed to verify initial response." );
                                   }
                                 } );
    }

    private void ResponseTimeoutCallback( object state, bool timedOut )
    {
      if( !timedOut )
      {
        return;
      }

      // A state object of any other type is ignored.
      var item = state as SslClientState;
      if( item == null )
      {
        return;
      }

      if( sslConnectComplete )
      {
        return;
      }

      FailAttempt( "Failed to connect via SSL; gathering response timed out." );
    }

    /// <summary>
    /// Closes the stream and reports the attempt as failed, for the given reason.
    /// </summary>
    private void FailAttempt( string reason )
    {
      // Close runs first, so the stream is shut before the failure is reported; if Close already
      // ran it returns early and only the report is sent.
      Close();

      MessageHandler.ServerConnectionAttemptFailed(
        new ServerClosedEventArgs(
          theServerDetails,
          new DiffusionConnectorState(
            ServerConnectionState.Failed,
            null,
            reason ) ) );
    }

    private void DoAsyncRead()
    {
      try
      {
        // The stream is captured in a local so the continuation checks the same stream this read
        // was issued on.
        var       stream    = theStream;
        var       state     = new SslClientState( stream );

        // Checked before each read, so once Close has run the chain of reads ends at its next
        // step.
        if( streamClosing )
        {
          return;
        }

        var task = Task<int>.Factory.FromAsync(
          stream.BeginRead,
          stream.EndRead,
          state.Buffer,
          0,
          state.Buffer.Length,
          state );

        // Each successful continuation calls DoAsyncRead again, so at most one read is outstanding
        // and chunks are raised in arrival order.
        task.ContinueWith( t =>
                           {
                             if( !t.IsFaulted )
                             {
                               if( t.Result > 0
                                   && stream.CanRead )
                               {
                                 var streamBuffer = new ByteBuffer();

                                 // Puts the bytes from offset 0 up to the count the read returned;
                                 // for example a 300-byte read yields a 300-byte chunk, whatever
                                 // the state buffer's size.
                                 streamBuffer.Put( state.Buffer,
                                                   0,
                                                   task.Result,
                                                   false );

                                 DataReceived.Raise( this, new SslResponseCompleteEventArgs( streamBuffer ) );
                               }
                               else if( t.Result == 0 )
                               {
                                 // A zero-byte read means the server closed its side; it is
                                 // reported as ZeroBytesReceived and ends the loop.
                                 Close();

                                 ServerDisconnected.Raise( this, new ServerClosedEventArgs(
                                                                   theServerDetails,
                                                                   new DiffusionConnectorState(
                                                                     ServerConnectionState.ZeroBytesReceived,
                                                                     null,
                                                                     "Connection closed by server." ) ) );

                                 return;
                               }

                               // Reached after a delivered chunk, and also when a positive count
                               // arrives on a stream that can no longer read, in which case
                               // nothing is raised and another read is attempted.
                               DoAsyncRead();

                               return;
                             }

                             ProcessTaskExceptions( task, t );

                             // Builds a numbered list of the flattened inner exception messages,
                             // such as "(0) - first (1) - second", for the disconnect reason.
                             var msg = new StringBuilder( "Reported errors: " );

                             if( t.Exception != null )
                             {
                               var count = 0;

                               foreach( var ex in t.Exception.Flatten().InnerExceptions )
                               {
                                 msg.AppendFormat( "({0}) - {1} ", count++, ex.Message );
                               }
                             }

                             Close();

                             ServerDisconnected.Raise( this, new ServerClosedEventArgs(
                                                               theServerDetails,
                                                               new DiffusionConnectorState(
                                                                 ServerConnectionState.Reset,
                                                                 null,
                                                                 "Connection failure. " + ( msg.Length != 0
                                                                                              ? msg.ToString()
                                                                                              : string.Empty ) ) ) );
                           } );
      }
      catch( Exception ex )
      {
        // Covers exceptions thrown synchronously while starting the read, such as from BeginRead
        // itself, which the continuation above never sees.
        Close();

        ServerDisconnected.Raise( this, new ServerClosedEventArgs(
                                          theServerDetails,
                                          new DiffusionConnectorState(
                                            ServerConnectionState.Reset,
                                            null,
                                            "Connection failure: " + ex.Message ) ) );
      }
    }

    private static void ProcessTaskExceptions( Task task1, Task task2 )
    {
      // Does nothing unless both tasks carry exceptions; when they do, each aggregate is flattened
      // and its inner exceptions are enumerated.
      if( task1.Exception == null
          || task2.Exception == null )
      {
        return;
      }

      InternalHandleAggregateExceptions( task1.Exception );
      InternalHandleAggregateExceptions( task2.Exception );
    }

    private static void ProcessTaskExceptions( Task<int> task1, Task<int> task2 )
    {
      if( task1.Exception == null
          || task2.Exception == null )
      {
        return;
      }

      InternalHandleAggregateExceptions( task1.Exception );
      InternalHandleAggregateExceptions( task2.Exception );
    }

    private static void InternalHandleAggregateExceptions( AggregateException ae )
    {
      // enumerate exceptions to mark handled
      foreach( var ex in ae.Flatten().InnerExceptions )
      {
      }
    }
  }
}
