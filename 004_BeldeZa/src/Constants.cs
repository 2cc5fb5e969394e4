/// <summary>
/// The service's fixed names and values.
/// </summary>
internal static class Constants
{
    internal static class Services
    {
        /// <summary>The updater program (002), beside the service.</summary>
        public const string AGENT_UPDATE_NAME = "EvoUpdater.exe";
    }

    internal static class Http
    {
        public const string HTTPS = "https://";
    }

    internal static class AppWebConfigKeys
    {
        /// <summary>The updater's arguments: update this agent.</summary>
        public const string AGENT_UPDATE_ARGUMENTS = "-p EvoAgent";
    }

    /// <summary>Custom service commands; Windows leaves 128 to 255 to the service.</summary>
    internal enum CustomSupervisorCommands
    {
        RestartApiPipes = 128,
        IncrementalSyncAdmins = 129,
        FullSyncAndReplaceAdmins = 130
    }
}

namespace BeldeZa.LoginAgent
{
    internal static class Constants
    {
        internal static class Services
        {
            /// <summary>The name the request viewer (001) asks the service manager for.</summary>
            public const string AGENT_SERVICE_NAME = "EvoNetAgentRemediate";
        }

        internal static class Registry
        {
            /// <summary>Value under the agent's key, 1 while the service runs.</summary>
            public const string RUNNING = "Running";
        }

        /// <summary>A provider URL that starts with BRAKEMAN names the test cloud environment.</summary>
        internal static class Brakeman
        {
            public const string BRAKEMAN = "brakeman";
            public const string CREDENTIAL_PROTECTION_AGENT_BRAKEMAN = "credential-protection-agent-brakeman";
            public const string ENVIRONMENT_CLOUD = "cloud";
        }
    }
}
