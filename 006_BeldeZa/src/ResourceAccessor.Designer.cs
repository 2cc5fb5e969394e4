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

    internal static string UAC_Window_Time_Left
    {
        get { return GetResourceManager().GetString("UAC_Window_Time_Left", resourceCulture); }
    }

    internal static string Close_UAC_Window
    {
        get { return GetResourceManager().GetString("Close_UAC_Window", resourceCulture); }
    }
}
