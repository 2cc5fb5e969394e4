using System;
using System.Net.Http;
using System.Text;
using BeldeZa.API;
using BeldeZa.CredProAgent;
using CredProAgent.Desktop;
using CredProAgent.Desktop.PipeRequests;

/// <summary>
/// Serves the user-session programs' API pipe: each ApiRequest (resolve_user, send_push,
/// elevation_rules, crypt_data_request) is passed to the cloud and its answer returned as
/// ApiResponse; a failure answers error_response.
/// </summary>
internal sealed class ApiRequestManager : CloudApiClient
{
    public const string PipeName = "CredProAgentApi";

    private PipeListener _userPipe;

    public ApiRequestManager(CredProAgentService service)
    {
    }

    public void CreateUserPipes()
    {
        if (_userPipe == null)
            _userPipe = new PipeListener(PipeName, Answer);
    }

    public void CloseUserPipes()
    {
        if (_userPipe != null)
        {
            _userPipe.Close();
            _userPipe = null;
        }
    }

    internal string Answer(string message)
    {
        ApiRequest request = FileUtilities.DeserializeFromJson<ApiRequest>(Encoding.UTF8.GetBytes(message));
        var response = new ApiResponse();
        try
        {
            if (request.resolve_user != null)
                response.resolve_user_response = Call<ResolveUserResponse>("desktop/resolve_user", new ResolveUserRequest(request.resolve_user.user));
            else if (request.send_push != null)
                response.send_push_response = Call<SendPushResponse>("desktop/send_push", new SendPushRequest(request.send_push.user));
            else if (request.elevation_rules != null)
                response.elevation_rules_response = Call<ElevationRulesResponse>("desktop/elevation_rules", request.elevation_rules);
            else if (request.crypt_data_request != null)
                response.encrypted_data_response = Call<EncryptedDataResponse>("desktop/crypt_data", request.crypt_data_request);
            else
                throw new ArgumentException("Empty API request");
        }
        catch (Exception ex)
        {
            var error = new ErrorInfo();
            error.Message = ex.GetBaseException().Message;
            response.error_response = error;
        }
        return Encoding.UTF8.GetString(FileUtilities.SerializeToJson(response));
    }

    private T Call<T>(string resource, object body)
    {
        return Send<T>(HttpMethod.Post, resource, body, AgentEndpoint.GetCurrentInstance()?.GetAccessToken());
    }
}
