// Stand-in for IIS Manager: only its file version (7.5, IIS 7.5) is read, by WebSite and
// Server.HostIISversion. It does nothing when it is run.
static class InetMgr
{
    static void Main()
    {
    }
}
