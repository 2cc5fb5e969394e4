using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using CredProAgent.LocalAdmins;

/// <summary>
/// The agent's cloud calls for upgrades, local administrators and agent actions, made with the
/// endpoint's token.
/// </summary>
internal sealed class AgentService : CloudApiClient
{
    private static string _providerUrl;
    private readonly AgentEndpoint _endpoint;

    private AgentService(AgentEndpoint endpoint)
    {
        _endpoint = endpoint;
    }

    /// <summary>
    /// The provider URL (host and path, without scheme) the calls go to.
    /// </summary>
    public static void SetProviderUrl(string providerUrl)
    {
        _providerUrl = providerUrl;
    }

    public static AgentService GetInstance(AgentEndpoint endpoint)
    {
        return new AgentService(endpoint);
    }

    public override string BuildUrl(string resource)
    {
        return Constants.Http.HTTPS + (_providerUrl ?? MachineSettings.GetInstance().GetProviderUrl()) + resource;
    }

    /// <summary>
    /// True when the cloud offers a newer agent than this one; that is logged.
    /// </summary>
    public bool CheckForUpgrade()
    {
        VersionInfo latest = Call<VersionInfo>(HttpMethod.Get, "agent/version", null);
        Version current = Assembly.GetExecutingAssembly().GetName().Version;
        Version offered;
        if (latest == null || !Version.TryParse(latest.version, out offered) || offered <= current)
            return false;

        Logger.LogInfo("Agent upgrade available: " + offered + " (running " + current + ")");
        return true;
    }

    /// <summary>
    /// The first upload after install or reset: registers this endpoint, then replaces the cloud's
    /// administrator list with the full one.
    /// </summary>
    public void UploadAllAdmins(List<LocalUser> admins)
    {
        Call<EndpointsResponse>(HttpMethod.Post, "endpoints", new EndpointsRequest
        {
            identifier = MachineSettings.GetInstance().GetMachineFingerprint(),
            agent_version = Assembly.GetExecutingAssembly().GetName().Version.ToString()
        });
        Call<List<LocalAdminResponse>>(HttpMethod.Put, "local_admins", new AdminData { LocalAdmins = admins });
    }

    public void AddAdmins(List<LocalUser> admins)
    {
        Call<List<LocalAdminResponse>>(HttpMethod.Post, "local_admins", new AdminData { LocalAdmins = admins });
    }

    public void ModifyAdmins(List<LocalUser> admins)
    {
        Call<List<LocalAdminResponse>>(new HttpMethod("PATCH"), "local_admins", new AdminData { LocalAdmins = admins });
    }

    public void RevokeAdmins(List<LocalUser> admins)
    {
        Call<List<LocalAdminResponse>>(HttpMethod.Post, "local_admins/revoke", LocalAdminsSidsList.FromLocalUsers(admins));
    }

    public List<AgentAction> GetActions()
    {
        return Call<List<AgentAction>>(HttpMethod.Get, "actions", null) ?? new List<AgentAction>();
    }

    public void ReportActionUpdate(string actionGuid, string status, string message, int code)
    {
        Call<ActionUpdate>(HttpMethod.Put, "actions/" + Uri.EscapeDataString(actionGuid ?? string.Empty),
            new ActionUpdate { status = status, message = message, code = code });
    }

    private T Call<T>(HttpMethod method, string resource, object body)
    {
        string token = _endpoint?.GetAccessToken();
        if (token == null)
            throw new InvalidOperationException("Not logged in to the cloud");

        return Send<T>(method, resource, body, token);
    }

    [DataContract]
    private sealed class VersionInfo
    {
        [DataMember]
        public string version;
    }
}
