/// <summary>
/// The answer of an IAsyncLookup query; no lookup is made here, so it has no members yet.
/// </summary>
public sealed class LookupResult
{
}
