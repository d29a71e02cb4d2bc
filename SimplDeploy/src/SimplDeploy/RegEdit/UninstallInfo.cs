/*
 * Keeps one package's entry in the current user's Windows uninstall list in step with the
 * properties set here. Write stores every property as a value of the key named by Identity, while
 * Exists and Remove need only that identity. All three build the key path through GetKeyPath, so
 * the Identity given to Write is the one Exists and Remove must be passed.
 */
using Microsoft.Win32;

namespace SimplDeploy.RegEdit
{
    /// <summary>
    /// The entry of an installed package in the current user's list of installed programs.
    /// </summary>
    public class UninstallInfo
    {
        public const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Name of the entry's key below <see cref="UninstallKeyPath"/>.
        /// </summary>
        public string Identity { get; set; }
        public string Publisher { get; set; }
        public string DisplayName { get; set; }
        public string DisplayVersion { get; set; }
        public string DisplayIcon { get; set; }
        public string Comments { get; set; }
        public string InstallLocation { get; set; }
        public bool NoModify { get; set; }
        public bool NoRepair { get; set; }
        public long SizeInKiloBytes { get; set; }
        public string HelpAndSupportLink { get; set; }
        public string UpdateUrl { get; set; }
        public string UninstallString { get; set; }

        /// <summary>
        /// Creates or overwrites the entry under HKEY_CURRENT_USER.
        /// </summary>
        public void Write()
        {
            // CreateSubKey opens the key when it already exists, so writing again under the same
            // Identity replaces the values instead of adding a second entry.
            using (var key = Registry.CurrentUser.CreateSubKey(GetKeyPath(Identity)))
            {
                // Null strings are stored as empty strings. Every value is written on each call,
                // so a property left null clears whatever an earlier Write stored.
                key.SetValue("DisplayName", DisplayName ?? "");
                key.SetValue("DisplayVersion", DisplayVersion ?? "");
                key.SetValue("Publisher", Publisher ?? "");
                key.SetValue("DisplayIcon", DisplayIcon ?? "");
                key.SetValue("Comments", Comments ?? "");
                key.SetValue("InstallLocation", InstallLocation ?? "");
                // The two flags are stored as DWORD 1 or 0.
                key.SetValue("NoModify", NoModify ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("NoRepair", NoRepair ? 1 : 0, RegistryValueKind.DWord);
                // EstimatedSize is read as kilobytes, and the long is cast to int for the DWORD
                // value.
                key.SetValue("EstimatedSize", (int)SizeInKiloBytes, RegistryValueKind.DWord);
                key.SetValue("HelpLink", HelpAndSupportLink ?? "");
                key.SetValue("URLUpdateInfo", UpdateUrl ?? "");
                key.SetValue("UninstallString", UninstallString ?? "");
            }
        }

        public static bool Exists(string identity)
        {
            // OpenSubKey returns null for a missing key, so a null key means there is no entry.
            // The key is opened read-only and closed at once.
            using (var key = Registry.CurrentUser.OpenSubKey(GetKeyPath(identity)))
                return key != null;
        }

        public static void Remove(string identity)
        {
            // Passing false turns removing an entry that is not there into a no-op instead of an
            // exception.
            Registry.CurrentUser.DeleteSubKeyTree(GetKeyPath(identity), false);
        }

        private static string GetKeyPath(string identity)
        {
            // For example, identity "abc" gives the path UninstallKeyPath\abc, relative to
            // HKEY_CURRENT_USER.
            return UninstallKeyPath + @"\" + identity;
        }
    }
}
