/*
 * String helpers for the deployer: URI escaping that leaves alone strings which already hold
 * escape sequences, mapping names to characters the file system accepts, removing a count of
 * characters from either end, and appending a suffix only when it is missing.
 */
using System;

public static class StringExtensions
{
    public static bool HasValue(this string s)
    {
        return !string.IsNullOrWhiteSpace(s);
    }

    /// <summary>
    /// Escaping the characters is not good, as a uri might already contain escaped characters (especially our root url)
    /// So we only escape string if there are no escaped characters found
    /// </summary>
    public static string EscapeUri(this string uri)
    {
        // Any '%' counts as already escaped, so "50% off" is returned unchanged, spaces included.
        if (IsUriEscaped(uri)) return uri;

        return Uri.EscapeUriString(uri);
    }

    private static bool IsUriEscaped(this string uri)
    {
        return uri.Contains("%");
    }

    public static string EscapeNameForFileSystem(this string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return name;

        // Unescaping first means escaped slashes are replaced too: a%2Fb becomes a!b.
        name = Uri.UnescapeDataString(name);
        return name
            .Replace('/', '!')
            .Replace(':', '!')
            .Replace('\\', '!')
            .Replace('?', '@')
            .Replace('*', '@')
            .Replace('"', '@')
            .Replace('<', '@')
            .Replace('>', '@')
            .Replace('|', '@');
    }

    public static string RemoveLeft(this string str, int numberOfCharacters)
    {
        // Throws ArgumentOutOfRangeException when the count exceeds the length; a count equal to
        // the length gives an empty string.
        if (str.Length < numberOfCharacters) throw new ArgumentOutOfRangeException(nameof(numberOfCharacters), "string is shorter than characters required");
        return str.Substring(numberOfCharacters, str.Length - numberOfCharacters);
    }

    public static string RemoveRight(this string str, int numberOfCharacters)
    {
        if (str.Length < numberOfCharacters) throw new ArgumentOutOfRangeException(nameof(numberOfCharacters), "string is shorter than characters required");
        return str.Substring(0, str.Length - numberOfCharacters);
    }

    public static string AppendSlashIfNotExists(this string str)
    {
        return str.AppendIfNotExists("/");
    }

    public static string AppendBackSlashIfNotExists(this string str)
    {
        return str.AppendIfNotExists(@"\");
    }

    public static string AppendIfNotExists(this string str, string append)
    {
        // str must not be null.
        if (!str.EndsWith(append))
            str += append;
        return str;
    }
}
