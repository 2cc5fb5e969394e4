using System.Text;

using Microsoft.Deployment.WindowsInstaller;


/// <summary>
/// Reads an installer package's version into a caller-sized buffer, in the shape of the Windows
/// Installer's file-version query: the counts are in characters and are updated on return.
/// </summary>
sealed class MsiWrapper
{
    const int ERROR_SUCCESS = 0;
    const int ERROR_MORE_DATA = 234;
    const int ERROR_FILE_INVALID = 1006;

    public static int MsiGetFileVersion(string filename, StringBuilder version, ref int versionLength, StringBuilder language, ref int languageLength)
    {
        string value;
        try
        {
            using (Database db = new Database(filename, DatabaseOpenMode.ReadOnly))
            {
                value = db.ExecutePropertyQuery("ProductVersion") ?? string.Empty;
            }
        }
        catch
        {
            return ERROR_FILE_INVALID;
        }

        int available = versionLength;
        versionLength = value.Length;
        languageLength = 0;
        if (version == null || value.Length >= available)
        {
            return ERROR_MORE_DATA;
        }
        version.Clear().Append(value);
        return ERROR_SUCCESS;
    }
}
