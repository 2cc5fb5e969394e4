/// <summary>
/// Plain holder for installer metadata; every field stays null until its setter is called. The
/// installer properties Manufacturer, ProductVersion and ProductName set it by name.
/// </summary>
public sealed class ProductInfo
{
    /// <summary>
    /// publisher, version and productName are shared by the reflection-facing properties and the
    /// Get/Set methods, so a value written through either path reads back through both.
    /// </summary>
    private string publisher;
    private string version;
    private string productName;
    /// <summary>
    /// comments and installSource have only method accessors, so MsiReader's reflection pass never
    /// fills them; FileMetadataReader still reads them as Reason and UserId, which therefore stay
    /// null after ReadMsiProperties alone.
    /// </summary>
    private string comments;
    private string installSource;

    public string Manufacturer { get => publisher; set => publisher = value; }
    public string ProductVersion { get => version; set => version = value; }
    public string ProductName { get => productName; set => productName = value; }


    public string GetPublisher()
    {
        return publisher;
    }


    public void SetPublisher(string publisher)
    {
        this.publisher = publisher;
    }


    public string GetVersion()
    {
        return version;
    }


    public void SetVersion(string version)
    {
        this.version = version;
    }


    public string GetProductName()
    {
        return productName;
    }


    public void SetProductName(string productName)
    {
        this.productName = productName;
    }


    public string GetComments()
    {
        return comments;
    }


    public void SetComments(string comments)
    {
        this.comments = comments;
    }


    public string GetInstallSource()
    {
        return installSource;
    }


    public void SetInstallSource(string installSource)
    {
        this.installSource = installSource;
    }
}
