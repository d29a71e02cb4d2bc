/*
 * Reads and writes name=value lines in small INI-style files, and checks that a string is an
 * absolute http or https URL. File access goes through Win32 CreateFile, which accepts a stream
 * suffix such as ":Zone.Identifier" appended to a file name. A read returns false instead of
 * throwing when the file cannot be opened, while a write throws an IOException.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

public static class SharedHelper
{
    public static bool TryReadParameterFromIni(string fileName, string parameterName, out string value)
    {
        value = null;
        if (!NativeMethods.TryGetFileContent(fileName, out var lines))
        {
            return false;
        }

        // SingleOrDefault throws InvalidOperationException when two lines match the parameter;
        // with no match the method returns false.
        string line = lines.SingleOrDefault(l => LineContainsParameter(l, parameterName));
        if (line == null) return false;

        value = line.Split(new[] { '=' }, 2)[1].Trim();
        return !string.IsNullOrWhiteSpace(value);
    }

    private static bool LineContainsParameter(string l, string parameterName)
    {
        // All spaces are removed before comparing, so "Referrer Url = x" matches ReferrerUrl. The
        // comparison ignores case under the current culture.
        return l.Replace(" ", "").StartsWith(parameterName + "=", StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Check if a string is a well formed Uri staring with any of the supported root urls
    /// </summary>
    /// <param name="escapeFirst">escaping the characters is not good, as a uri might already contain escaped characters (especially our root url)
    /// So we only escape string if there are no escaped characters found</param>
    public static bool IsWellFormedUri(string uri, bool escapeFirst = false)
    {
        if (string.IsNullOrWhiteSpace(uri)) return false;

        // escapeFirst only affects the well-formedness test; the scheme check still uses the
        // unescaped string.
        if (Uri.IsWellFormedUriString(escapeFirst ? uri.EscapeUri() : uri, UriKind.Absolute))
            return Constants.SupportedRootUrl.All.Any(p => uri.StartsWith(p));

        return false;
    }

    public static void SetParameterForIni(string fileName, string parameterName, string value)
    {
        var line = parameterName + "=" + value;
        var fileLines = File.Exists(fileName) ? File.ReadAllLines(fileName).ToList() : new List<string>();
        var modified = false;
        for (var i = 0; i < fileLines.Count; i++)
        {
            // The first matching line is replaced and any later duplicates stay; with no match,
            // the new line is appended.
            modified = LineContainsParameter(fileLines[i], parameterName);

            if (modified)
            {
                fileLines[i] = line;
                break;
            }
        }

        if (!modified)
            fileLines.Add(line);

        using (var file = new StreamWriter(NativeMethods.CreateFileStream(fileName, FileAccess.ReadWrite, FileMode.OpenOrCreate, FileShare.Read)))
        {
            // The lines are joined without a trailing newline.
            file.Write(string.Join(Environment.NewLine, fileLines));
            file.Flush();
            // OpenOrCreate does not truncate, so this cuts off bytes left over from a longer old
            // file.
            file.BaseStream.SetLength(file.BaseStream.Position);
            file.Close();
        }
    }

    private class NativeMethods
    {
        #region NativeMethodDefinitions
        /// <summary>Creates or opens a file or I/O device.</summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(string lpFileName,
            FileAccess dwDesiredAccess, FileShare dwShareMode,
            IntPtr lpSecurityAttributes, FileMode dwCreationDisposition,
            int dwFlagsAndAttributes, IntPtr hTemplateFile);
        #endregion

        public static bool TryGetFileContent(string path, out string[] lines)
        {
            var fileHandle = GetFileHandle(path, FileAccess.Read, FileMode.Open, FileShare.Read);
            lines = new string[0];
            // An invalid handle, for example from a missing file, leaves lines empty and returns
            // false.
            if (fileHandle.IsInvalid)
            {
                return false;
            }
            else
            {
                using (var fs = new FileStream(fileHandle, FileAccess.Read))
                {
                    using (var sr = new StreamReader(fs))
                    {
                        List<string> readLines = new List<string>();
                        while (true)
                        {
                            string line = sr.ReadLine();
                            if (line == null) break;
                            readLines.Add(line);
                        }
                        lines = readLines.ToArray();
                        return true;
                    }
                }
            }
        }

        public static FileStream CreateFileStream(string path, FileAccess access, FileMode mode, FileShare share)
        {
            var fileHandle = GetFileHandle(path, access, mode, share);

            if (fileHandle.IsInvalid)
            {
                // The parameterless Win32Exception constructor takes the last Win32 error, which
                // is kept because the import sets SetLastError.
                throw new IOException("Could not open file stream.", new Win32Exception());
            }
            else
            {
                return new FileStream(fileHandle, access);
            }
        }

        private static SafeFileHandle GetFileHandle(string path, FileAccess access, FileMode mode, FileShare share)
        {
            // FileMode values other than Append equal the Win32 creation dispositions and are
            // passed straight to CreateFile; Append has no such value and is mapped to
            // OpenOrCreate.
            if (mode == FileMode.Append) mode = FileMode.OpenOrCreate;
            return CreateFile(path, access, share, IntPtr.Zero, mode, 0, IntPtr.Zero);
        }
    }
}
