using System.Collections.Generic;

public sealed class ElevationRequest
{
    public string Company;
    public string ProductVersion;
    public string FileVersion;
    public string ProductName;
    public string Description;
    public string InternalName;
    public List<string> Items;
    public string Path;
    public string Reason;
    public string UserId;
    public string Arguments;
    public string Guid;
    public string Copyright;

    public ElevationRequest()
    {
    }
}
