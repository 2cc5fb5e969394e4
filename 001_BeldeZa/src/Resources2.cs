/// <summary>
/// The viewer's resources (AgentRequestViewer.Properties.Resources).
/// </summary>
internal static class Resources2
{
    private static global::System.Resources.ResourceManager resourceMan;

    internal static global::System.Resources.ResourceManager GetResourceManager()
    {
        if (resourceMan == null)
        {
            resourceMan = new global::System.Resources.ResourceManager("AgentRequestViewer.Properties.Resources", typeof(Resources2).Assembly);
        }
        return resourceMan;
    }

    internal static global::System.Drawing.Icon GetIcon()
    {
        return (global::System.Drawing.Icon)GetResourceManager().GetObject("app_icon");
    }
}
