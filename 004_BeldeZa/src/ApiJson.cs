using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;

/// <summary>
/// JSON of the cloud API calls and the pipe messages, and the bearer token of the API calls.
/// </summary>
internal static class ApiJson
{
    public static string ToJson(object value)
    {
        using (var stream = new MemoryStream())
        {
            new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }

    public static T FromJson<T>(string json)
    {
        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
        {
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }

    public static HttpContent Content(object body)
    {
        return new StringContent(ToJson(body), Encoding.UTF8, "application/json");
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
