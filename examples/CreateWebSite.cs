using System;
using System.Collections.Generic;
using com.lanlato.VHost.VHostSocket.ServerManager;

/// <summary>
/// Creates a web site with a domain, as a caller of ServerManager does, and lists the sites.
/// Usage: CreateWebSite.exe siteID siteName domain rootPath
/// </summary>
static class CreateWebSite
{
    static void Main(string[] args)
    {
        Server.createWebSite(args[0], args[1], "80", args[3], args[2], false);
        foreach (KeyValuePair<string, string> site in Server.getAllWebSiteNameAndId())
        {
            Console.WriteLine(site.Value + " " + site.Key);
        }
    }
}
