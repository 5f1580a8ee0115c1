/*
 * Stores one account and password pair per accepted site in a file under the user's local
 * application data folder, encrypted with Windows DPAPI for the current user. Save serializes the
 * pair as a two-element JSON array, protects it, writes it to a staging file and then moves it
 * into place. Load reads and decodes that file, or returns null when none exists. Clear deletes
 * both the file and any leftover staging file. All three resolve their path through PathFor, so
 * only two site keys are accepted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class SavedLogin
{
    /// <summary>
    /// Fixed extra entropy passed to both Protect and Unprotect; files written with a different
    /// value will not decode, so changing it makes every saved file unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JdcResourceRefresh-login-v1");

    internal static byte[] Encode(string account, string password)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        byte[] text = Encoding.UTF8.GetBytes(serializer.Serialize(new string[] { account, password }));
        try
        {
            return ProtectedData.Protect(text, Entropy, DataProtectionScope.CurrentUser);
        }
        finally
        {
            // Wipes the plaintext JSON buffer whether or not Protect throws.
            Array.Clear(text, 0, text.Length);
        }
    }

    internal static string[] Decode(byte[] encrypted)
    {
        byte[] text = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
        try
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string[] parts = serializer.Deserialize<string[]>(Encoding.UTF8.GetString(text));
            // Rejects anything but exactly two elements, such as a null or a one-item array, so
            // callers can read index 0 as the account and index 1 as the password.
            if (parts == null || parts.Length != 2)
            {
                throw new InvalidDataException();
            }
            return parts;
        }
        finally
        {
            Array.Clear(text, 0, text.Length);
        }
    }

    private static string PathFor(string site)
    {
        // Only these two site keys are allowed, so the key cannot steer the file name elsewhere.
        if (site != "wfggw" && site != "myssp")
        {
            throw new ArgumentException("Unknown site");
        }
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JdcResourceRefresh");
        return Path.Combine(folder, site + ".login");
    }

    internal static string[] Load(string site)
    {
        string path = PathFor(site);
        if (!File.Exists(path))
        {
            return null;
        }
        // A corrupt or foreign file is left in place, and the exception from Decode reaches the
        // caller.
        return Decode(File.ReadAllBytes(path));
    }

    internal static void Save(string site, string account, string password)
    {
        string path = PathFor(site);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        byte[] encrypted = Encode(account, password);
        string staging = path + ".tmp";
        try
        {
            File.WriteAllBytes(staging, encrypted);
            // File.Replace needs an existing destination, so a first save uses Move instead.
            if (File.Exists(path))
            {
                File.Replace(staging, path, null);
            }
            else
            {
                File.Move(staging, path);
            }
        }
        finally
        {
            // Only a failed write or swap leaves the staging file behind, and this removes it.
            if (File.Exists(staging))
            {
                File.Delete(staging);
            }
        }
    }

    internal static void Clear(string site)
    {
        string path = PathFor(site);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        if (File.Exists(path + ".tmp"))
        {
            File.Delete(path + ".tmp");
        }
    }
}
