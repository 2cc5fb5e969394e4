using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;

/// <summary>
/// Serves one named pipe with PipeServer connections: one instance waits while others talk, and
/// each message gets the handler's answer.
/// </summary>
internal sealed class PipeListener
{
    private readonly string _name;
    private readonly Func<string, string> _handler;
    private readonly List<PipeServer> _servers = new List<PipeServer>();
    private bool _closed;

    public PipeListener(string name, Func<string, string> handler)
    {
        _name = name;
        _handler = handler;
        Listen();
    }

    private void Listen()
    {
        lock (_servers)
        {
            if (_closed)
                return;

            var server = new PipeServer(_name, NamedPipeServerStream.MaxAllowedServerInstances, null, true);
            server.Connected += (sender, e) => Listen();
            server.Disconnected += (sender, e) => { lock (_servers) _servers.Remove(server); };
            server.MessageReceived += (sender, e) =>
            {
                string reply;
                try
                {
                    reply = _handler(e.GetMessage());
                }
                catch (Exception ex)
                {
                    Logger.LogError("Pipe " + _name + " request failed", ex, false);
                    reply = string.Empty;
                }
                server.WriteBytes(Encoding.UTF8.GetBytes(reply));
            };
            _servers.Add(server);
            server.StartWaitingForConnection();
        }
    }

    /// <summary>
    /// The servers are closed outside the list's lock: a connection's events take the server's
    /// lock first and then the list's.
    /// </summary>
    public void Close()
    {
        PipeServer[] servers;
        lock (_servers)
        {
            _closed = true;
            servers = _servers.ToArray();
            _servers.Clear();
        }
        foreach (PipeServer server in servers)
        {
            try { server.DisconnectAndClose(); } catch (Exception) { }
        }
    }
}
