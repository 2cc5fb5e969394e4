/*
 * Holds the parsed command-line options: product and silent belong to the "Run" set. The two
 * private fields have no Option attribute, so the parser leaves them alone and code sets them
 * through the accessor methods.
 */
using CommandLine;
using EvoUpdater;

/// <summary>
/// The Product string is stored as parsed; no conversion to EvoProductType happens in this class.
/// </summary>
public sealed class UpdaterOptions
{
    private string targetPath;
    private EvoProductType product;

    [Option('p', "product", Required = true, HelpText = "The product to update (EvoAgent, EvoLdap)", SetName = "Run")]
    public string Product { get; set; }

    [Option('s', "silent", Required = false, Default = false, HelpText = "Silent mode (no UI)", SetName = "Run")]
    public bool Silent { get; set; }

    public string GetTargetPath()
    {
        return targetPath;
    }

    public void SetTargetPath(string value)
    {
        targetPath = value;
    }

    public EvoProductType GetProduct()
    {
        return product;
    }

    public void SetProduct(EvoProductType value)
    {
        product = value;
    }
}
