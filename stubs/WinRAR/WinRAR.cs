// Stand-in for WinRAR (rar.exe, unrar.exe and WinRAR.exe), which these machines lack and which no
// registry here serves. This one console program does the real work of the commands and switches
// that the program passes:
//   a [-y] [-p<password>] [-m0] [--] archive file-or-folder...   adds, with what lies under a folder
//   x [-y] [-p<password>] [--] archive [folder]                   extracts with folder paths
//   lt [--] archive                                               the listing that Comprocess.Analyze reads
// Switches may also follow the names. The archives are zip inside (nothing here writes RAR); an
// archive made with -p keeps its files AES-encrypted and is extracted only with the same -p.
// Exit codes are RAR's: 0 done, 2 fatal error, 7 wrong command, 11 wrong password.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

static class WinRAR
{
    /// <summary>The entry that holds the salt and the check of an archive's password.</summary>
    private const string PasswordEntry = "::password";

    static int Main(string[] args)
    {
        List<string> switches = new List<string>();
        List<string> names = new List<string>();
        bool onlyNames = false;
        foreach (string arg in args.Skip(1))
        {
            if (!onlyNames && arg == "--")
                onlyNames = true;
            else if (!onlyNames && arg.StartsWith("-"))
                switches.Add(arg);
            else
                names.Add(arg);
        }
        string password = switches.Where(s => s.StartsWith("-p")).Select(s => s.Substring(2)).LastOrDefault();
        try
        {
            switch (args.Length > 0 && names.Count > 0 ? args[0].ToLowerInvariant() : "")
            {
                case "a":
                    add(names[0], names.Skip(1), password, switches.Contains("-m0"));
                    return 0;
                case "x":
                    extract(names[0], names.Count > 1 ? names[1] : Directory.GetCurrentDirectory(), password);
                    return 0;
                case "lt":
                    list(names[0]);
                    return 0;
                default:
                    Console.Error.WriteLine("Usage: rar a|x|lt [switches] [--] archive [names]");
                    return 7;
            }
        }
        catch (CryptographicException e)
        {
            Console.Error.WriteLine(e.Message);
            return 11;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }
    }

    private static void add(string archive, IEnumerable<string> paths, string password, bool store)
    {
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Update))
        {
            byte[] key = keyOf(zip, password, true);
            CompressionLevel level = store ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
            foreach (string path in paths)
            {
                string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
                int start = Path.GetDirectoryName(full).TrimEnd(Path.DirectorySeparatorChar).Length + 1;
                if (Directory.Exists(full))
                {
                    addEntry(zip, full.Substring(start) + "/", null, key, level);
                    foreach (string folder in Directory.GetDirectories(full, "*", SearchOption.AllDirectories))
                        addEntry(zip, folder.Substring(start) + "/", null, key, level);
                    foreach (string file in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
                        addEntry(zip, file.Substring(start), file, key, level);
                }
                else if (File.Exists(full))
                    addEntry(zip, full.Substring(start), full, key, level);
                else
                    throw new FileNotFoundException("Cannot open " + path);
            }
        }
    }

    private static void addEntry(ZipArchive zip, string name, string file, byte[] key, CompressionLevel level)
    {
        name = name.Replace(Path.DirectorySeparatorChar, '/');
        ZipArchiveEntry old = zip.GetEntry(name);
        if (old != null)
            old.Delete();
        ZipArchiveEntry entry = zip.CreateEntry(name, level);
        if (file == null)
            return;
        byte[] data = File.ReadAllBytes(file);
        if (key != null)
            data = crypt(data, key, true);
        using (Stream stream = entry.Open())
            stream.Write(data, 0, data.Length);
    }

    private static void extract(string archive, string folder, string password)
    {
        using (ZipArchive zip = ZipFile.OpenRead(archive))
        {
            byte[] key = keyOf(zip, password, false);
            foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.FullName != PasswordEntry))
            {
                string target = Path.Combine(folder, entry.FullName);
                if (entry.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                byte[] data;
                using (Stream stream = entry.Open())
                using (MemoryStream read = new MemoryStream())
                {
                    stream.CopyTo(read);
                    data = read.ToArray();
                }
                File.WriteAllBytes(target, key == null ? data : crypt(data, key, false));
            }
        }
    }

    /// <summary>
    /// One row per entry between two dashed rules (".A." in the attribute column of a file, ".D."
    /// of a folder), then a totals row: the entry count, the unpacked and the packed bytes.
    /// </summary>
    private static void list(string archive)
    {
        using (ZipArchive zip = ZipFile.OpenRead(archive))
        {
            List<ZipArchiveEntry> entries = zip.Entries.Where(e => e.FullName != PasswordEntry).ToList();
            StringBuilder text = new StringBuilder();
            text.Append("\r\nArchive: " + Path.GetFileName(archive) + "\r\n\r\n");
            text.Append(" Attributes      Size    Packed  Name\r\n");
            text.Append(" ----------  --------  --------  ----\r\n");
            foreach (ZipArchiveEntry entry in entries)
                text.AppendFormat(" {0,10}  {1,8}  {2,8}  {3}\r\n", entry.FullName.EndsWith("/") ? "...D..." : "..A....",
                    entry.Length, entry.CompressedLength, entry.FullName.TrimEnd('/'));
            text.Append(" ----------  --------  --------  ----\r\n");
            text.AppendFormat("Total  {0}  {1}  {2}\r\n", entries.Count, entries.Sum(e => e.Length), entries.Sum(e => e.CompressedLength));
            Console.Out.Write(text.ToString());
        }
    }

    /// <summary>
    /// The key of an archive's files, from the salt it keeps; null for an archive without a
    /// password. A new archive made with a password gets its salt and check here.
    /// </summary>
    private static byte[] keyOf(ZipArchive zip, string password, bool adding)
    {
        ZipArchiveEntry marker = zip.GetEntry(PasswordEntry);
        byte[] stored = new byte[48];
        if (marker == null)
        {
            if (password == null || !adding || zip.Entries.Count > 0)
                return null;
            new RNGCryptoServiceProvider().GetBytes(stored, 0, 16);
            Array.Copy(check(stored, password), 0, stored, 16, 32);
            using (Stream stream = zip.CreateEntry(PasswordEntry).Open())
                stream.Write(stored, 0, stored.Length);
        }
        else
        {
            using (Stream stream = marker.Open())
                stream.Read(stored, 0, stored.Length);
            if (password == null || !check(stored, password).SequenceEqual(stored.Skip(16)))
                throw new CryptographicException("The specified password is incorrect.");
        }
        return new Rfc2898DeriveBytes(password, stored.Take(16).ToArray(), 10000).GetBytes(32);
    }

    private static byte[] check(byte[] salt, string password)
    {
        return SHA256.Create().ComputeHash(salt.Take(16).Concat(Encoding.UTF8.GetBytes(password)).ToArray());
    }

    /// <summary>AES: the encrypted form starts with its random IV.</summary>
    private static byte[] crypt(byte[] data, byte[] key, bool encrypt)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Key = key;
            if (encrypt)
            {
                aes.GenerateIV();
                byte[] encrypted = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                return aes.IV.Concat(encrypted).ToArray();
            }
            aes.IV = data.Take(16).ToArray();
            return aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16);
        }
    }
}
