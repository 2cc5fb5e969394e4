using System;

/// <summary>
/// One connection of a named pipe server, as the pipe managers use it.
/// </summary>
internal interface IPipeServer
{
    event EventHandler<ConnectedEventArgs> Connected;
    event EventHandler<TextEventArgs> Disconnected;
    event EventHandler<MessageEventArgs> MessageReceived;

    string GetConnectionId();

    void StartWaitingForConnection();

    void WriteBytes(byte[] data);

    void DisconnectAndClose();
}

/// <summary>
/// Base of the service's pipe connections.
/// </summary>
internal abstract class PipeServerBase
{
}

/// <summary>
/// A client connected; the id names the connection.
/// </summary>
public sealed class ConnectedEventArgs : EventArgs
{
    private string _connectionId;

    public string GetConnectionId()
    {
        return _connectionId;
    }

    public void SetConnectionId(string connectionId)
    {
        _connectionId = connectionId;
    }
}

/// <summary>
/// A whole message arrived on the connection with the given id.
/// </summary>
public sealed class MessageEventArgs : EventArgs
{
    private string _message;
    private string _connectionId;

    public string GetMessage()
    {
        return _message;
    }

    public void SetMessage(string message)
    {
        _message = message;
    }

    public string GetConnectionId()
    {
        return _connectionId;
    }

    public void SetConnectionId(string connectionId)
    {
        _connectionId = connectionId;
    }
}
