namespace BeldeZa.CredProAgent.AuditLog
{
    public static class Event
    {
        public enum StatusType
        {
            Success,
            Failure
        }
    }

    /// <summary>
    /// One audited event: what happened and whether it succeeded.
    /// </summary>
    public sealed class Audit
    {
        public Audit(string reason, Event.StatusType status)
        {
            Reason = reason;
            Status = status;
        }

        public string Reason { get; }

        public Event.StatusType Status { get; }
    }

    public sealed class AuditConfiguration
    {
        public AuditConfiguration(bool verbose)
        {
            Verbose = verbose;
        }

        public bool Verbose { get; }
    }

    /// <summary>
    /// Writes audited events to the service's log; a verbose configuration also records the time
    /// and the machine.
    /// </summary>
    public sealed class AuditLogger
    {
        private static readonly AuditLogger Instance = new AuditLogger();

        public static AuditLogger GetInstance()
        {
            return Instance;
        }

        public bool Log(Audit audit, AuditConfiguration configuration)
        {
            string text = "Audit " + audit.Status + ": " + audit.Reason;
            if (configuration.Verbose)
                text += " (" + System.DateTime.UtcNow.ToString("o") + ", " + System.Environment.MachineName + ")";
            Logger.LogInfo(text);
            return true;
        }
    }
}
