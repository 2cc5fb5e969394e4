[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class LocalizedResources
{
    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal LocalizedResources()
    {
    }

    internal static global::System.Resources.ResourceManager GetResourceManager()
    {
        if (resourceMan == null)
        {
            resourceMan = new global::System.Resources.ResourceManager("CredProAgentNotifier.Properties.Resources", typeof(LocalizedResources).Assembly);
        }
        return resourceMan;
    }

    internal static global::System.Globalization.CultureInfo GetResourceCulture()
    {
        return resourceCulture;
    }

    internal static void SetResourceCulture(global::System.Globalization.CultureInfo culture)
    {
        resourceCulture = culture;
    }

    internal static global::System.Drawing.Icon GetAppIcon()
    {
        object obj = GetResourceManager().GetObject("red_diamond", resourceCulture);
        return ((global::System.Drawing.Icon)(obj));
    }
}
