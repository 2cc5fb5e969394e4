/*
 * Extends the Start/Stop contract of ISessionChannel with an asynchronous command call that yields
 * a ToggleState.
 */
using System.Threading.Tasks;

public interface IRemoteAgent : ISessionChannel
{
    Task<ToggleState> SendCommandAsync(string command);
}
