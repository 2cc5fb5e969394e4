using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using CredProAgent.Desktop;
using CredProAgent.Desktop.PipeRequests;

/// <summary>
/// The elevation rules of this machine: asked from the cloud after login, kept in the rules file
/// under the agent's data folder, and read back from it at start.
/// </summary>
internal sealed class RulesManager : CloudApiClient, IDisposable
{
    private static readonly RulesManager Instance = new RulesManager();
    private readonly object _lock = new object();
    private List<ElevationRule> _rules = new List<ElevationRule>();

    public static RulesManager GetInstance()
    {
        return Instance;
    }

    public static string GetRulesFilePath()
    {
        return MachineSettings.BuildProgramDataPath("elevation_rules.json");
    }

    /// <summary>
    /// A missing or unreadable file leaves no rules.
    /// </summary>
    public void ReloadRulesFile()
    {
        List<ElevationRule> rules = new List<ElevationRule>();
        try
        {
            if (File.Exists(GetRulesFilePath()))
                rules = FileUtilities.DeserializeFromJson<ElevationRulesResponse>(File.ReadAllBytes(GetRulesFilePath())).elevation_rules ?? rules;
        }
        catch (Exception ex)
        {
            Logger.LogError("Could not read the elevation rules file", ex, false);
        }
        lock (_lock)
            _rules = rules;
    }

    /// <summary>
    /// Asks the cloud for all rules of this machine, writes them to the rules file and loads them.
    /// </summary>
    public void SendRuleEvaluationRequestToUi()
    {
        try
        {
            var filter = new ElevationRulesFilter { rules_type = ElevationRulesFilter.RulesRequestType.All };
            ElevationRulesResponse response = Send<ElevationRulesResponse>(HttpMethod.Post, "desktop/elevation_rules", filter, AgentEndpoint.GetCurrentInstance()?.GetAccessToken());
            Directory.CreateDirectory(Path.GetDirectoryName(GetRulesFilePath()));
            File.WriteAllBytes(GetRulesFilePath(), FileUtilities.SerializeToJson(response));
            ReloadRulesFile();
        }
        catch (Exception ex)
        {
            Logger.LogError("Could not get the elevation rules from the cloud", ex, false);
        }
    }

    public void Dispose()
    {
        lock (_lock)
            _rules = new List<ElevationRule>();
    }
}
