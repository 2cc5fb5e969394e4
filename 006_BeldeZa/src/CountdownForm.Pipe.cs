using System;
using System.Diagnostics;
using BeldeZa.CredProAgent;

public sealed partial class CountdownForm
{
    /// <summary>
    /// Asks the CredProAgent service over its secure pipe how many seconds are left of this
    /// session's extended UAC window. Returns 0 when the service does not answer.
    /// </summary>
    private uint GetUACWindowTimeRemaining()
    {
        try
        {
            var client = new PipeClient("UACExtNotifier");
            client.SetConnectTimeout(1000);
            client.Connect();
            try
            {
                var request = new SecurePipePayloadRequest
                {
                    query_session_remaining_uac = new QuerySessionRemainingUAC { session = (uint)Process.GetCurrentProcess().SessionId }
                };
                client.SendMessageAsync(ToJson(request)).GetAwaiter().GetResult();
                var reply = client.ReadResponse(5000);
                if (reply == null)
                    return 0;
                var response = FromJson<SecurePipePayloadResponse>(reply);
                return response.query_session_remaining_response?.seconds_remaining ?? 0;
            }
            finally
            {
                client.Disconnect();
            }
        }
        catch (Exception ex)
        {
            Reporter.ReportError(ex);
            return 0;
        }
    }

    /// <summary>
    /// Starts the options program whose path was given on the command line, if any.
    /// </summary>
    private void LaunchOptionsWindow()
    {
        var path = Program.GetHostPath();
        if (!string.IsNullOrEmpty(path))
        {
            Process.Start(path);
        }
    }
}
