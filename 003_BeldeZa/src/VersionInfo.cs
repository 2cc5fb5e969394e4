public sealed class VersionInfo
{
    private string m_CompanyName;
    private string m_FileVersion;
    private string m_ProductVersion;
    private string m_ProductName;
    private string m_Description;
    private string m_InternalName;
    private string m_LegalCopyright;

    public VersionInfo()
    {
    }

    public string GetCompany()
    {
        return this.m_CompanyName;
    }

    public void SetCompany(string v)
    {
        this.m_CompanyName = v;
    }

    public string GetProductVersion()
    {
        return this.m_ProductVersion;
    }

    public void SetFileVersion(string file)
    {
        this.m_FileVersion = file;
    }

    public string GetFileVersion()
    {
        return this.m_FileVersion;
    }

    public void SetProductVersion(string product)
    {
        this.m_ProductVersion = product;
    }

    public string GetProductName()
    {
        return this.m_ProductName;
    }

    public void SetProductName(string v)
    {
        this.m_ProductName = v;
    }

    public string GetFileDescription()
    {
        return this.m_Description;
    }

    public void SetFileDescription(string v)
    {
        this.m_Description = v;
    }

    public string GetInternalName()
    {
        return this.m_InternalName;
    }

    public void SetInternalName(string v)
    {
        this.m_InternalName = v;
    }

    public string GetLegalCopyright()
    {
        return this.m_LegalCopyright;
    }

    public void SetLegalCopyright(string v)
    {
        this.m_LegalCopyright = v;
    }
}
