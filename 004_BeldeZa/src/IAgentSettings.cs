/// <summary>
/// The agent's configuration as other components read it.
/// </summary>
internal interface IAgentSettings
{
    string ReadDomain();

    string ReadServer();

    string ReadMachineFingerprint();

    string ReadRegion();
}

/// <summary>
/// Holds the configuration reader that the service hands on at start.
/// </summary>
internal static class AgentBootstrapper
{
    public static IAgentSettings ConfigurationReader { get; private set; }

    public static void SetConfigurationReader(IAgentSettings reader)
    {
        ConfigurationReader = reader;
    }
}
