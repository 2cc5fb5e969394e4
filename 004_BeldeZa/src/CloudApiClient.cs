using System.Net.Http;

/// <summary>
/// A client of the management cloud at the provider URL of MachineSettings: each call sends an
/// optional JSON body with an optional bearer token and reads the JSON answer.
/// </summary>
internal abstract class CloudApiClient : ApiClientBase
{
    public override string BuildUrl(string resource)
    {
        return Constants.Http.HTTPS + MachineSettings.GetInstance().GetProviderUrl() + resource;
    }

    protected T Send<T>(HttpMethod method, string resource, object body, string token)
    {
        HttpRequestMessage request = CreateRequest(method, resource).WithBody(body, token);
        return ReadResponse<T>(CreateHttpClient().SendAsync(request), resource);
    }
}
