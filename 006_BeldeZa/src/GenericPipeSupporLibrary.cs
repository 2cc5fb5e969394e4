using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Client end of a named pipe on the local machine ("."), opened in both directions for
/// asynchronous reads and writes.
/// </summary>
public sealed partial class PipeClient : IPipeMessenger, IPipeConnection
{
    #region Named Pipe ..
    readonly NamedPipeClientStream pipe;
    int _timeout;

    public PipeClient(string pipeName)
    {
        pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    }

    public void Connect()
    {
        // A timeout of zero means none was set, so it falls back to 300000 ms (five minutes).
        // Connect blocks the calling thread for up to that long.
        if (GetConnectTimeout() == 0)
            SetConnectTimeout(300000);

        pipe.Connect(GetConnectTimeout());
    }

    public int GetConnectTimeout()
    {
        return _timeout;
    }

    public void SetConnectTimeout(int v)
    {
        _timeout = v;
    }

    #endregion

    public bool IsPipeConnected()
    {
        return (pipe != null && pipe.IsConnected);
    }

    public void Disconnect()
    {
        try
        {
            // Waits until the server has read everything written. Close and Dispose still run if
            // this throws.
            pipe.WaitForPipeDrain();
        }
        catch (PlatformNotSupportedException)
        {
            // Unix pipes (Mono) cannot wait for a drain; every write was already flushed.
        }
        finally
        {
            pipe.Close();  // Release the connection from our side.
            pipe.Dispose();  // Service releases the resource from their side explicitly.
        }
    }

    /// <summary>
    /// The returned task completes when the write ends and carries no reply; the reply is read
    /// separately with ReadResponse. When the pipe is not connected this throws IOException at
    /// once, not through the task.
    /// </summary>
    public Task<PipeResponse> SendMessageAsync(string message)
    {
        var completionSource = new TaskCompletionSource<PipeResponse>();

        if (pipe.IsConnected)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            pipe.BeginWrite(bytes, 0, bytes.Length, ar =>
            {
                try
                {
                    completionSource.SetResult(CompleteWrite(ar));
                }
                catch (Exception ex)
                {
                    // Failures from EndWrite or Flush surface as the task's exception.
                    completionSource.SetException(ex);
                }
            }, null);
        }
        else
        {
            Reporter.ReportError("SendMessageAsync: the pipe is not connected.");
            throw new IOException("The pipe is not connected.");
        }

        return completionSource.Task;
    }

    /// <summary>
    /// Polls until one whole message has arrived or timeout milliseconds pass. Returns null on
    /// timeout or error. A timeout of 0 waits with no limit.
    /// </summary>
    public byte[] ReadResponse(uint timeout)
    {
        byte[] result = null;
        var start = DateTime.Now;

        try
        {
            using (var buffer = new MemoryStream())
            {
                bool timedOut = false;
                bool readPending = false;
                var readBuffer = new byte[2048];
                int bytesRead = 0;
                AsyncCallback callback = null;

                // Message mode lets IsMessageComplete mark where one reply ends. A reply longer
                // than 2048 bytes arrives over several reads, each appended to buffer. Where the
                // platform has no message mode (Mono on Unix), a read shorter than the buffer ends
                // the reply.
                bool messageMode = true;
                try { pipe.ReadMode = PipeTransmissionMode.Message; } catch (PlatformNotSupportedException) { messageMode = false; }

                // The callback sets the flags on another thread, so the loop reads them volatile.
                while (!Volatile.Read(ref timedOut))
                {
                    if (!Volatile.Read(ref readPending))
                    {
                        readPending = true;
                        // The callback is created on the first read and reused for every later
                        // one.
                        pipe.BeginRead(readBuffer, 0, readBuffer.Length, callback ?? (callback = ar =>
                        {
                            try
                            {
                                bytesRead = pipe.EndRead(ar);
                                buffer.Write(readBuffer, 0, bytesRead);

                                // Zero bytes means the other end closed, and whatever was gathered
                                // so far is returned.
                                if (bytesRead == 0 || (messageMode ? pipe.IsMessageComplete : bytesRead < readBuffer.Length))
                                {
                                    result = buffer.ToArray();
                                    timedOut = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Reporter.ReportError(ex);
                                timedOut = true;
                            }
                            finally
                            {
                                readPending = false;
                            }
                        }), null);
                    }

                    if (timeout > 0)
                    {
                        if ((DateTime.Now - start).TotalMilliseconds > timeout)
                            timedOut = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Reporter.ReportError(ex);
        }

        return result;
    }

    private PipeResponse CompleteWrite(IAsyncResult asyncResult)
    {
        pipe.EndWrite(asyncResult);
        pipe.Flush();

        var response = new PipeResponse();
        // Success here only means the bytes were written and flushed.
        response.SetSucceeded(true);
        return response;
    }
}

public sealed class PipeResponse
{
    private bool succeeded;
    private string message;

    public bool GetSucceeded()
    {
        return succeeded;
    }

    public void SetSucceeded(bool value)
    {
        succeeded = value;
    }

    public string GetMessage()
    {
        return message;
    }

    public void SetMessage(string value)
    {
        message = value;
    }
}

#region Extensions 
public static class EventExtensions
{
    /// <summary>
    /// Raises the specified event.
    /// </summary>
    /// <typeparam name="T">The type of event arguments.</typeparam>
    /// <param name="eventHandler">The event handler to invoke if not <c>null</c>.</param>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">An instance of <typeparamref name="T"/> that contains the event data.</param>
    public static void RaiseEvent<T>(this EventHandler<T> eventHandler, object sender, T e) where T : EventArgs
    {
        if (eventHandler != null)
            eventHandler(sender, e);
    }
}
#endregion
