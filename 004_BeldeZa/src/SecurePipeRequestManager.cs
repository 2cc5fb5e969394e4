using System.Text;
using BeldeZa.CredProAgent;

/// <summary>
/// Answers the UAC countdown window (006) and the user-session helpers on the secure pipe:
/// extend_uac stores a grant, query_extend_uac and query_session_remaining_uac tell the seconds
/// left, launch_extend_uac redeems a UAC block.
/// </summary>
internal sealed class SecurePipeRequestManager
{
    public const string PipeName = "UACExtNotifier";

    private readonly PipeListener _listener;

    public SecurePipeRequestManager()
    {
        _listener = new PipeListener(PipeName, Answer);
    }

    internal static string Answer(string message)
    {
        SecurePipePayloadRequest request = FileUtilities.DeserializeFromJson<SecurePipePayloadRequest>(Encoding.UTF8.GetBytes(message));
        var response = new SecurePipePayloadResponse();
        ElevationCache cache = ElevationCache.GetInstance();

        if (request.extend_uac != null)
        {
            string error;
            bool ok = cache.UpdateGrant(request.extend_uac.session, request.extend_uac.timeout, request.extend_uac.email, out error);
            response.response = new GenericResponse { success = ok, error_message = error };
        }
        else if (request.query_extend_uac != null || request.query_session_remaining_uac != null)
        {
            uint session = request.query_extend_uac != null ? request.query_extend_uac.session : request.query_session_remaining_uac.session;
            uint seconds;
            bool ok = cache.GetRemainingSeconds(session, out seconds);
            response.query_session_remaining_response = new QuerySessionRemainingResponse { success = ok, seconds_remaining = seconds };
        }
        else if (request.launch_extend_uac != null && request.launch_extend_uac.uac_block != null)
        {
            string text;
            bool ok = cache.RedeemToken(request.launch_extend_uac.uac_block, out text);
            response.response = new GenericResponse { success = ok, error_message = ok ? null : text };
        }
        else
        {
            response.response = new GenericResponse { success = false, error_message = "Unknown request" };
        }
        return Encoding.UTF8.GetString(FileUtilities.SerializeToJson(response));
    }
}
