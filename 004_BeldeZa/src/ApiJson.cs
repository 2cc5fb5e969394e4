using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;

/// <summary>
/// The JSON body and the bearer token of the cloud API calls. The body is written as its own
/// type, so a derived beacon keeps its members.
/// </summary>
internal static class ApiJson
{
    public static HttpContent Content(object body)
    {
        using (var stream = new MemoryStream())
        {
            new DataContractJsonSerializer(body.GetType()).WriteObject(stream, body);
            return new StringContent(Encoding.UTF8.GetString(stream.ToArray()), Encoding.UTF8, "application/json");
        }
    }

    public static HttpRequestMessage WithBody(this HttpRequestMessage request, object body, string token)
    {
        if (body != null)
            request.Content = Content(body);
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }
}
