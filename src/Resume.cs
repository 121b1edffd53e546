using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Resume descriptor for an interrupted download.
/// Lives under %LOCALAPPDATA%\Accelerate Notebook Premium Installer\ — deliberately per-user:
/// DPAPI user scope means it cannot be read or decrypted under any other account.
/// </summary>
internal class Resume
{
    public string Key;
    public string Url;
    public string ETag;
    public string Sha256;
    public long GotAt;
    public long Total;
    public bool Downloaded;

    private static string Folder()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"Accelerate Notebook Premium Installer");
    }
    private static string FilePath() { return Path.Combine(Folder(), "resume.txt"); }

    public static Resume Load()
    {
        try
        {
            string p = FilePath();
            if (!File.Exists(p)) return null;
            Resume r = new Resume();
            foreach (string line in File.ReadAllLines(p))
            {
                int eq = line.IndexOf('=');
                // Lines with no '=' or an empty name are skipped; unknown names are ignored.
                if (eq <= 0) continue;
                string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                // Key is stored DPAPI-protected under CurrentUser; another account, or a damaged
                // value, throws and the whole load returns null.
                if (k == "key") r.Key = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(v), null, DataProtectionScope.CurrentUser));
                else if (k == "url") r.Url = v.Length > 0 ? v : null;
                else if (k == "etag") r.ETag = v;
                else if (k == "sha256") r.Sha256 = v;
                else if (k == "got_at") long.TryParse(v, out r.GotAt);
                else if (k == "total") long.TryParse(v, out r.Total);
                else if (k == "downloaded") r.Downloaded = v == "1";
            }
            // A file with no decodable key counts as absent, so a resume never proceeds without
            // one.
            return string.IsNullOrEmpty(r.Key) ? null : r;
        }
        catch (Exception) { return null; } // corrupt/unreadable → treat as no descriptor
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder());
            // Writing to a temp file and then swapping it in keeps an interrupted save from
            // leaving a half-written descriptor.
            string p = FilePath(), tmp = p + ".tmp";
            string key = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Key ?? ""),
                null, DataProtectionScope.CurrentUser));
            // Null strings are written as empty values; Load maps an empty url back to null, other
            // fields stay empty.
            File.WriteAllLines(tmp, new string[] {
                "key=" + key, "url=" + (Url ?? ""), "etag=" + (ETag ?? ""), "sha256=" + (Sha256 ?? ""),
                "got_at=" + GotAt, "total=" + Total, "downloaded=" + (Downloaded ? "1" : "0")
            });
            // File.Replace needs an existing target, so the first save moves the temp file into
            // place instead.
            if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p);
        }
        catch (Exception) { }
    }

    public static void Delete()
    {
        // Deleting a missing file does not throw, so this is also a no-op when nothing was saved.
        try { File.Delete(FilePath()); } catch (Exception) { }
    }
}
