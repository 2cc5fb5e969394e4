using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// The viewer's side of the service's named pipe: the pipe client as an IRemoteAgent. A command
/// is one message; the service's reply becomes the label text of the returned state.
/// </summary>
public sealed partial class PipeClient : IRemoteAgent, IDisposable
{
    public void Timeout(int milliseconds)
    {
        SetConnectTimeout(milliseconds);
    }

    public void Start()
    {
        Connect();
    }

    public void Stop()
    {
        Disconnect();
    }

    /// <summary>
    /// Fails with IOException when the service does not answer within the timeout.
    /// </summary>
    public async Task<ToggleState> SendCommandAsync(string command)
    {
        await SendMessageAsync(command).ConfigureAwait(false);
        byte[] reply = ReadResponse((uint)GetConnectTimeout());
        if (reply == null)
            throw new IOException("The service did not answer: " + command);

        var state = new ToggleState();
        state.SetEnabled(true);
        state.SetLabelText(Encoding.UTF8.GetString(reply));
        return state;
    }

    public void Dispose()
    {
        if (IsPipeConnected())
            Disconnect();
    }
}
