using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using BeldeZa.Beacon;
using BeldeZa.CredProAgent;

/// <summary>
/// Keeps the end-user elevation requests: those not yet sent to the cloud, and the sent and
/// approved ones the cloud reports. The request viewer (001) reads and revokes them over its pipe:
/// "requests" answers PipeEUERequestData, "guid: &lt;guid&gt;" and "sha256: &lt;hash&gt;" revoke one.
/// </summary>
internal sealed class EndUserElevationManager
{
    public const string ViewerPipeName = "AgentRequestViewer";
    public const string QueryRequestsCommand = "requests";

    private static readonly object _lock = new object();
    private static readonly List<UnsentEndUserElevation> _unsent = new List<UnsentEndUserElevation>();
    private static List<ElevateStatus> _sent = new List<ElevateStatus>();
    private static List<ElevateStatus> _approved = new List<ElevateStatus>();

    private PipeListener _viewerPipe;

    public EndUserElevationManager(CredProAgentService service)
    {
    }

    /// <summary>
    /// Opens the viewer's pipe.
    /// </summary>
    public void StartMonitoring()
    {
        if (_viewerPipe == null)
            _viewerPipe = new PipeListener(ViewerPipeName, AnswerViewer);
    }

    /// <summary>
    /// Once logged in, takes the sent and approved requests from the cloud; a failure keeps the
    /// lists as they are.
    /// </summary>
    public void StartMonitoringInUserContext()
    {
        try
        {
            AgentEndpoint endpoint = AgentEndpoint.GetCurrentInstance();
            ElevateStatuses statuses = new ElevationsApi(endpoint).GetElevations();
            lock (_lock)
            {
                List<ElevateStatus> items = statuses?.items ?? new List<ElevateStatus>();
                _approved = items.Where(s => string.Compare(s.status, "approved", true) == 0).ToList();
                _sent = items.Where(s => string.Compare(s.status, "approved", true) != 0).ToList();
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("Could not read the elevation requests from the cloud", ex, false);
        }
    }

    /// <summary>
    /// Launches the file of a redeemed UAC block for its user and keeps it as an unsent request.
    /// </summary>
    public static bool LaunchRedeemedElevation(byte[] token, string path, out string response)
    {
        string user, sameUser, details;
        uint session, process;
        NativeMethods.GetUACBlockPathAndUser(token, (uint)token.Length, out user, out sameUser, out session, out process, out details);

        uint pid;
        string error;
        if (NativeMethods.LaunchProcessAsUser(user, path, null, out pid, out error) != 0)
        {
            response = error;
            return false;
        }

        bool exists = System.IO.File.Exists(path);
        string sha256 = exists ? FileUtilities.ComputeSha256(path) : null;
        string md5 = exists ? FileUtilities.ComputeMd5(path) : null;
        lock (_lock)
        {
            _unsent.Add(new UnsentEndUserElevation(path, null, user, details, md5, sha256));
        }
        response = pid.ToString();
        return true;
    }

    internal static string AnswerViewer(string command)
    {
        lock (_lock)
        {
            if (command == QueryRequestsCommand)
            {
                return Encoding.UTF8.GetString(FileUtilities.SerializeToJson(new PipeEUERequestData
                {
                    UnsentRequests = _unsent.ToList(),
                    SentRequests = _sent.ToList(),
                    ApprovedRequests = _approved.ToList()
                }));
            }

            int removed = 0;
            if (command.StartsWith("guid: "))
            {
                string guid = command.Substring(6);
                removed = _sent.RemoveAll(s => s.guid == guid) + _approved.RemoveAll(s => s.guid == guid);
            }
            else if (command.StartsWith("sha256: "))
            {
                string sha256 = command.Substring(8);
                removed = _unsent.RemoveAll(u => string.Compare(u.sha256, sha256, true) == 0);
            }
            return removed > 0 ? "revoked" : "not found: " + command;
        }
    }

    /// <summary>
    /// The cloud's list of this endpoint's elevation requests.
    /// </summary>
    private sealed class ElevationsApi : CloudApiClient
    {
        private readonly AgentEndpoint _endpoint;

        public ElevationsApi(AgentEndpoint endpoint)
        {
            _endpoint = endpoint;
        }

        public ElevateStatuses GetElevations()
        {
            return Send<ElevateStatuses>(HttpMethod.Get, "elevations", null, _endpoint?.GetAccessToken());
        }
    }
}
