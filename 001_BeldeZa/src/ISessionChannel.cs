/// <summary>
/// A minimal lifecycle contract: implementations begin work on Start and end it on Stop.
/// </summary>
public interface ISessionChannel
{
    void Start();

    void Stop();
}
