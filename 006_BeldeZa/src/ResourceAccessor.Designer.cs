using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[DebuggerNonUserCode]
internal sealed class ResourceAccessor
{
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal ResourceAccessor()
    {
    }

    internal static ResourceManager GetResourceManager()
    {
        if (resourceMan == null)
        {
            resourceMan = new ResourceManager("UACExtNotifier.Properties.Resources", typeof(ResourceAccessor).Assembly);
        }
        return resourceMan;
    }

    internal static CultureInfo GetCulture()
    {
        return resourceCulture;
    }

    internal static void SetCulture(CultureInfo value)
    {
        resourceCulture = value;
    }

    internal static string UNew_UAC_Window_1d_minutes_and_1d_seconds__0
    {
        get { return GetResourceManager().GetString("UNew_UAC_Window_1d_minutes_and_1d_seconds__0", resourceCulture); }
    }

    internal static string Close_UAC_Windo_25_
    {
        get { return GetResourceManager().GetString("Close_UAC_Windo_25_", resourceCulture); }
    }
}
