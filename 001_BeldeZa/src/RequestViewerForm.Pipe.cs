using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using BeldeZa.CredProAgent;

public sealed partial class RequestViewerForm
{
    /// <summary>
    /// The command that asks the service for its unsent, sent and approved requests.
    /// </summary>
    internal const string QueryRequestsCommand = "requests";

    /// <summary>
    /// Asks the service over its pipe for the requests it holds. Throws when it does not answer.
    /// </summary>
    private PipeEUERequestData QueryRequestsPipe()
    {
        using (var client = new PipeClient("AgentRequestViewer"))
        {
            client.Timeout(5000);
            client.Start();
            string reply = client.SendCommandAsync(QueryRequestsCommand).Result.GetLabelText();
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(reply)))
            {
                return (PipeEUERequestData)new DataContractJsonSerializer(typeof(PipeEUERequestData)).ReadObject(stream);
            }
        }
    }
}
