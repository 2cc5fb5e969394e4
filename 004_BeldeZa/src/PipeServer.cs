using System;
using System.IO.Pipes;

/// <summary>
/// One instance serves one pipe connection. Messages are UTF-8 text, read in 2048-byte chunks and
/// joined until the pipe reports the message complete.
/// </summary>
internal sealed class PipeServer : PipeServerBase, IPipeServer
{
    private readonly NamedPipeServerStream server;
    private bool isDisposed;
    public readonly string ConnectionId;
    private readonly bool hasPersist;
    private readonly bool messageMode;

    public event EventHandler<ConnectedEventArgs> Connected;
    public event EventHandler<TextEventArgs> Disconnected;
    public event EventHandler<MessageEventArgs> MessageReceived;

    public PipeServer(string pipeName, int maxInstances, PipeSecurity pipeSecurity) :
       this(pipeName, maxInstances, pipeSecurity, false)
    { }

    private readonly object padlock = new object();

    /// <summary>
    /// Message mode is what makes IsMessageComplete in EndRead meaningful, and the Asynchronous
    /// option backs the Begin/End calls. Buffer sizes of 0 let the system choose.
    /// </summary>
    public PipeServer(string pipeName, int maxInstances, PipeSecurity pipeSecurity, bool persist)
    {
        try
        {
            server = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                maxInstances,
                PipeTransmissionMode.Message,
                PipeOptions.Asynchronous,
                0, 0, pipeSecurity);
            messageMode = true;
        }
        catch (PlatformNotSupportedException)
        {
            // Unix pipes (Mono) have neither message mode nor pipe security: a read shorter than
            // the buffer then ends a message, and the socket file's permissions guard the pipe.
            server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
        ConnectionId = Guid.NewGuid().ToString();
        // When this is true, reading stops after each complete message and resumes only after a
        // write completes.
        hasPersist = persist;
    }

    public string GetConnectionId()
    {
        return ConnectionId;
    }

    public NamedPipeServerStream GetPipeStream()
    {
        return server;
    }

    public void StartWaitingForConnection()
    {
        try
        {
            server.BeginWaitForConnection(new AsyncCallback(EndWaitForConnection), null);
        }
        catch (Exception e)
        {
            ErrorReporter.Report(e);
            throw;
        }
    }

    /// <summary>
    /// The flag is set under the lock before closing, so a second call or a racing EndRead does
    /// nothing. The finally closes the stream even when Disconnect throws, and the exception is
    /// then reported and rethrown.
    /// </summary>
    public void DisconnectAndClose()
    {
        if (!isDisposed)
        {
            lock (padlock)
            {
                if (!isDisposed)
                {
                    isDisposed = true;
                    try
                    {
                        if (server.IsConnected)
                        {
                            server.Disconnect();
                        }
                        return;
                    }
                    catch (Exception e)
                    {
                        ErrorReporter.Report(e);
                        throw;
                    }
                    finally
                    {
                        // cleanup
                        server.Close();
                        server.Dispose();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Always reads into offset 0. Each chunk is decoded into MessageBuilder before the next read,
    /// so one buffer per ReadState is enough.
    /// </summary>
    private void StartRead(ReadState state)
    {
        try
        {
            server.BeginRead(state.Buffer, 0, state.Buffer.Length,
                new AsyncCallback(EndRead), state);
        }
        catch (Exception e)
        {
            ErrorReporter.Report(e);
            throw;
        }
    }

    private void EndWaitForConnection(IAsyncResult result)
    {
        if (!isDisposed)
        {
            lock (padlock)
            {
                // Rechecked under the lock so a connection that completes after DisconnectAndClose
                // does not touch the closed stream.
                if (!isDisposed)
                {
                    server.EndWaitForConnection(result);

                    OnClientInitiatedConnection();

                    // read buffer
                    StartRead(new ReadState());
                }
            }
        }
    }

    private void EndRead(IAsyncResult result)
    {
        // Zero bytes means the client closed its end.
        int bytesRead = server.EndRead(result);

        if (bytesRead > 0)
        {
            ReadState state = (ReadState)result.AsyncState;
            state.MessageBuilder.Append(System.Text.Encoding.UTF8.GetString(state.Buffer, 0, bytesRead));

            if (messageMode ? !server.IsMessageComplete : bytesRead == state.Buffer.Length)
            {
                // read some more
                StartRead(state);
                return;
            }

            // Trailing NUL characters are stripped, e.g. "ping\0\0" becomes "ping".
            string message = state.MessageBuilder.ToString().TrimEnd(new char[] { '\0' });

            // pass received message
            OnMessageReceived(message);

            if (!hasPersist)
            {
                // continue read
                StartRead(new ReadState());
                return;
            }
        }
        else if (!isDisposed)
        {
            // end of communications, disconnect and cleanup
            lock (padlock)
            {
                if (!isDisposed)
                {
                    // Disconnected fires before the stream is closed. DisconnectAndClose re-enters
                    // the same lock, which Monitor allows on the same thread.
                    OnClientTerminatedConnection();
                    DisconnectAndClose();
                }
            }
        }
    }

    private void OnMessageReceived(string message)
    {
        if (MessageReceived != null)
        {
            MessageEventArgs args = new MessageEventArgs();
            args.SetMessage(message);
            args.SetConnectionId(ConnectionId);
            MessageReceived(this, args);
        }
    }

    private void OnClientInitiatedConnection()
    {
        if (Connected != null)
        {
            ConnectedEventArgs args = new ConnectedEventArgs();
            args.SetConnectionId(ConnectionId);
            Connected(this, args);
        }
    }

    private void OnClientTerminatedConnection()
    {
        if (Disconnected != null)
        {
            TextEventArgs args = new TextEventArgs();
            args.SetText(ConnectionId);
            Disconnected(this, args);
        }
    }

    /// <summary>
    /// A completed write starts a new read, which lets a persist server receive its next message.
    /// </summary>
    private void EndWrite(IAsyncResult result)
    {
        server.EndWrite(result);

        // write additional messages
        StartRead(new ReadState());
    }

    /// <summary>
    /// In message mode the whole array goes out as one message.
    /// </summary>
    public void WriteBytes(byte[] data)
    {
        server.BeginWrite(data, 0, data.Length, new AsyncCallback(EndWrite),
            null);
    }

    private sealed class ReadState
    {
        public readonly byte[] Buffer;
        public readonly System.Text.StringBuilder MessageBuilder;
        public ReadState()
        {
            Buffer = new byte[2048];
            MessageBuilder = new System.Text.StringBuilder();
        }
    }
}
