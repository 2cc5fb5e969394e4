using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0"), DebuggerNonUserCode]
public sealed class LocalizedStrings
{
	private static ResourceManager resourceManager;

	private static CultureInfo resourceCulture;

	internal LocalizedStrings()
	{
	}

	public static ResourceManager GetResourceManager()
	{
		if (object.ReferenceEquals(LocalizedStrings.resourceManager, null))
		{
			LocalizedStrings.resourceManager = new ResourceManager(ResourceStrings.nr(1463402970), typeof(LocalizedStrings).Assembly);
		}
		return LocalizedStrings.resourceManager;
	}

	public static CultureInfo GetCulture()
	{
		return LocalizedStrings.resourceCulture;
	}

	public static void SetCulture(CultureInfo culture)
	{
		LocalizedStrings.resourceCulture = culture;
	}

	public static Icon GetIcon()
	{
		return (Icon)LocalizedStrings.GetResourceManager().GetObject(ResourceStrings.nr(1463402965), LocalizedStrings.resourceCulture);
	}
}
