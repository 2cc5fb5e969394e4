using System;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

/// <summary>
/// Base for HTTP clients. Subclasses supply the URL for each resource.
/// </summary>
internal abstract class ApiClientBase
{
    public abstract string BuildUrl(string resource);

    protected Dictionary<string, string> DefaultHeaders = new Dictionary<string, string>();

    public ApiClientBase()
    {
        // Applied to each request in CreateRequest, not to the HttpClient itself.
        DefaultHeaders.Add(StringTable.gv(849656499), StringTable.gv(849656480));
    }

    public virtual HttpClient CreateHttpClient()
    {
        HttpClient client = new HttpClient();

        Assembly assm = Assembly.GetEntryAssembly();
        if(assm != null)
        {
            // Header value built from the entry assembly's name and version. It is skipped when
            // GetEntryAssembly returns null, as under an unmanaged host.
            client.DefaultRequestHeaders.Add(StringTable.gv(849656479), string.Format(StringTable.gv(849656456), assm.GetName().Name, assm.GetName().Version));
        }

        return client;
    }

    // return messages with the default headers
    public virtual HttpRequestMessage CreateRequest(HttpMethod method, string resource)
    {
        HttpRequestMessage message = new HttpRequestMessage(method, BuildUrl(resource));
        foreach (KeyValuePair<string, string> header in DefaultHeaders)
        {
            message.Headers.Add(header.Key, header.Value);
        }
        return message;
    }

    public T ReadResponse<T>(Task<HttpResponseMessage> responseTask, string resource)
    {
        try
        {
            // A failed wait is reported but not rethrown. Reading Result below then throws
            // AggregateException for a faulted task.
            responseTask.Wait();
        }
        catch (Exception e)
        {
            ErrorReporter.Report(GetServiceName() + StringTable.gv(849656702) + resource, e);
        }

        if (responseTask.Result.IsSuccessStatusCode)
        {
            var readTask = responseTask.Result.Content.ReadAsStreamAsync();
            readTask.Wait();

            // UseSimpleDictionaryFormat reads JSON objects as dictionaries instead of key/value
            // arrays.
            DataContractJsonSerializer serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T), new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings() { UseSimpleDictionaryFormat = true });
            using (var streamReader = readTask.Result)
            {
                return (T)serializer.ReadObject(streamReader);
            }
        }
        else
        {
            if (responseTask.Exception != null)
            {
                ErrorReporter.Report(GetServiceName() + StringTable.gv(849656702) + resource, responseTask.Exception);
            }
            else if (responseTask.Result.Content != null)
            {
                var messageContent = responseTask.Result.Content.ReadAsStringAsync();
                messageContent.Wait();

                // A non-success status throws with the service name, resource, status name,
                // numeric code and response body.
                throw new Exception(string.Format(StringTable.gv(849656663), GetServiceName(), resource, responseTask.Result.StatusCode, (int)responseTask.Result.StatusCode, messageContent.Result));
            }
            else
            {
                throw new Exception(GetServiceName() + StringTable.gv(849656702) + resource);
            }

            return default(T);
        }
    }

    public virtual string GetServiceName()
    {
        return this.GetType().Name;
    }
}
