namespace AgentRequestViewer.Properties
{
    /// <summary>
    /// The viewer's resources (AgentRequestViewer.Properties.Resources).
    /// </summary>
    internal static class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager GetResourceManager()
        {
            if (resourceMan == null)
            {
                resourceMan = new global::System.Resources.ResourceManager("AgentRequestViewer.Properties.Resources", typeof(Resources).Assembly);
            }
            return resourceMan;
        }

        internal static global::System.Drawing.Icon GetIcon()
        {
            return (global::System.Drawing.Icon)GetResourceManager().GetObject("app_icon");
        }
    }
}
