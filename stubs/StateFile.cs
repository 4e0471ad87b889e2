// Shared by the stand-ins under stubs/ (compiled into each of them): every stand-in keeps its
// state in one XML file in the folder that the environment variable HOST_STATE_DIR names, else
// in the current folder, and reads that file as it stands, so that what one process changes is
// seen by the next.
using System;
using System.IO;
using System.Xml.Linq;

internal static class StateFile
{
    private static readonly object s_lock = new object();

    public static string PathOf(string name)
    {
        string dir = Environment.GetEnvironmentVariable("HOST_STATE_DIR");
        return Path.Combine(string.IsNullOrEmpty(dir) ? Directory.GetCurrentDirectory() : dir, name);
    }

    /// <summary>The file as it stands, or the seed when there is none yet.</summary>
    public static XDocument Load(string name, Func<XDocument> seed)
    {
        string path = PathOf(name);
        lock (s_lock)
        {
            return File.Exists(path) ? XDocument.Load(path) : seed();
        }
    }

    /// <summary>Reads the file, changes it and saves it; the new file takes the old one's place in one step.</summary>
    public static XDocument Update(string name, Func<XDocument> seed, Action<XDocument> change)
    {
        string path = PathOf(name);
        lock (s_lock)
        {
            XDocument doc = Load(name, seed);
            change(doc);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            doc.Save(temp);
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
            return doc;
        }
    }
}
