using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using BeldeZa.Beacon;

/// <summary>
/// The agent's login to the management cloud, with the region and the credential file's text of
/// MachineSettings. A successful login raises JwtLoginSucceededEvent with the token's claims.
/// </summary>
internal sealed class AgentEndpoint : CloudApiClient
{
    private static AgentEndpoint _instance;
    private static readonly object _padlock = new object();

    private readonly object _loginLock = new object();
    private string _token;
    private JWTPayload _payload;
    private Timer _loginTimer;

    public event EventHandler<PayloadHolder> JwtLoginSucceededEvent;

    public static AgentEndpoint GetInstance()
    {
        lock (_padlock)
        {
            if (_instance == null)
                _instance = new AgentEndpoint();
            return _instance;
        }
    }

    /// <summary>
    /// The endpoint once GetInstance has made it, else null.
    /// </summary>
    public static AgentEndpoint GetCurrentInstance()
    {
        return _instance;
    }

    /// <summary>
    /// Tries to log in now and again every retry delay (minutes) until a login succeeds.
    /// </summary>
    public void LoginOnTimer()
    {
        TimeSpan period = TimeSpan.FromMinutes(MachineSettings.GetInstance().GetRetryDelay());
        _loginTimer = new Timer(state =>
        {
            if (Login())
                _loginTimer.Change(Timeout.Infinite, Timeout.Infinite);
        });
        // Armed only once the field holds the timer, which its callback stops.
        _loginTimer.Change(TimeSpan.Zero, period);
    }

    /// <summary>
    /// Renews the token once it has expired, or with force when less than five minutes are left.
    /// Nothing happens before the first login.
    /// </summary>
    public void GenerateJwtToken(bool force)
    {
        JWTPayload payload = _payload;
        if (payload == null)
            return;

        TimeSpan left = payload.GetExpiry() - DateTime.UtcNow;
        if (left <= TimeSpan.Zero || (force && left < TimeSpan.FromMinutes(5)))
            Login();
    }

    public bool IsLoggedIn()
    {
        JWTPayload payload = _payload;
        return payload != null && payload.GetExpiry() > DateTime.UtcNow;
    }

    public string GetAccessToken()
    {
        return _token;
    }

    /// <summary>
    /// A refused or failed login is logged and leaves the agent logged out.
    /// </summary>
    public bool Login()
    {
        lock (_loginLock)
        {
            try
            {
                MachineSettings settings = MachineSettings.GetInstance();
                var body = new LoginRequest
                {
                    region = settings.GetRegion(),
                    credential = settings.GetLicenseText(),
                    machine_fingerprint = settings.GetMachineFingerprint()
                };
                LoginResponse response = Send<LoginResponse>(HttpMethod.Post, "agent/login", body, null);

                _payload = JWTPayload.FromToken(response.token);
                _token = response.token;
            }
            catch (Exception ex)
            {
                Logger.LogError("Cloud login failed", ex, false);
                return false;
            }
        }

        Logger.LogInfo("Logged in to the cloud as " + _payload.sub);
        JwtLoginSucceededEvent?.Invoke(this, new PayloadHolder(_payload));
        return true;
    }

    [DataContract]
    private sealed class LoginRequest
    {
        [DataMember]
        public string region;

        [DataMember]
        public string credential;

        [DataMember]
        public string machine_fingerprint;
    }

    [DataContract]
    private sealed class LoginResponse
    {
        [DataMember]
        public string token;
    }
}

/// <summary>
/// The cloud environment the agent was pointed at by its provider URL.
/// </summary>
internal static class LegacyEndpointMigrator
{
    public static string Environment { get; private set; }

    public static void SetEnvironment(string environment)
    {
        Environment = environment;
    }
}
