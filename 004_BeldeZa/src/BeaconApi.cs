using System;
using System.Net.Http;

/// <summary>
/// Sends beacons to the cloud with the endpoint's token, or with the access token set for the
/// environment.
/// </summary>
internal sealed class BeaconApi : CloudApiClient
{
    private static string _accessToken;
    private readonly AgentEndpoint _endpoint;

    private BeaconApi(AgentEndpoint endpoint)
    {
        _endpoint = endpoint;
    }

    public static void SetAccessToken(string token)
    {
        _accessToken = token;
    }

    public static BeaconApi GetInstance(AgentEndpoint endpoint)
    {
        return new BeaconApi(endpoint);
    }

    /// <summary>
    /// Returns the beacon as the cloud stored it; throws when it was not accepted.
    /// </summary>
    public BeldeZa.Beacon.Beacon SendBeacon(BeldeZa.Beacon.Beacon beacon)
    {
        string token = _endpoint?.GetAccessToken() ?? _accessToken;
        if (token == null)
            throw new InvalidOperationException("No access token for beacons");

        return Send<BeldeZa.Beacon.Beacon>(HttpMethod.Post, "beacons", beacon, token);
    }
}
