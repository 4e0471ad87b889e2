// Stand-in for ASP.NET's registration tool (Framework\v<version>\aspnet_regiis.exe), which comes
// with the .NET Framework on Windows and is missing here. It answers the four calls that
// AspNetManager makes, from the keys kept in AspNet.xml (see StateFile.cs):
//   -lk           a line per registered key: W3SVC/<id>/ROOT/<TAB><version>.0
//   -lv           a line per installed version: <version>.0<TAB><folder>; the installed versions are
//                 the v<version> folders beside its own that hold this tool
//   -s <key>      registers the key with the version of the folder it runs from
//   -k <key>      removes the key
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

static class aspnet_regiis
{
    private const string State = "AspNet.xml";

    static int Main(string[] args)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetEntryAssembly().Location));
        string version = Path.GetFileName(folder).Substring(1);
        Func<XDocument> seed = () => new XDocument(new XElement("keys"));
        switch (args.Length > 0 ? args[0] : "")
        {
            case "-lk":
                foreach (XElement key in StateFile.Load(State, seed).Root.Elements("key"))
                    Console.WriteLine("{0}/\t{1}.0", (string)key.Attribute("path"), (string)key.Attribute("version"));
                return 0;
            case "-lv":
                foreach (string installed in Directory.GetDirectories(Path.GetDirectoryName(folder), "v*"))
                    if (File.Exists(Path.Combine(installed, "aspnet_regiis.exe")))
                        Console.WriteLine("{0}.0\t{1}", Path.GetFileName(installed).Substring(1), installed);
                return 0;
            case "-s":
            case "-k":
                if (args.Length < 2)
                    goto default;
                StateFile.Update(State, seed, doc =>
                {
                    doc.Root.Elements("key").Where(k => (string)k.Attribute("path") == args[1]).Remove();
                    if (args[0] == "-s")
                        doc.Root.Add(new XElement("key", new XAttribute("path", args[1]), new XAttribute("version", version)));
                });
                return 0;
            default:
                Console.Error.WriteLine("Usage: aspnet_regiis -lk | -lv | -s <path> | -k <path>");
                return 1;
        }
    }
}
