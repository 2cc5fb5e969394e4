/*
 * Contracts for opening and closing a pipe connection and for sending a string message
 * asynchronously.
 */
using System.IO.Pipes;
using System.Threading.Tasks;

public interface IPipeConnection
{
    void Connect();
    void Disconnect();
}

public interface IPipeMessenger : IPipeConnection
{
    Task<PipeResponse> SendMessageAsync(string message);
}
