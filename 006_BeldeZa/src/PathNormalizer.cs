/*
 * Lowercases the path, trims slashes and spaces from both ends and adds one trailing slash; null
 * or empty input returns defaultValue.
 */
using System;

internal sealed class PathNormalizer
{
    public static string NormalizePath(string path, string defaultValue)
    {
        if (string.IsNullOrEmpty(path))
        {
            return defaultValue;
        }

        char[] trimChars = new char[] { '/', ' ' };
        // For example, " /Foo/Bar/ " becomes "foo/bar/".
        path = path.ToLower().Trim(trimChars);
        if (path.EndsWith("/"))
        {
            return path;
        }

        return path + "/";
    }
}
