/*
 * Returns a fixed version string held in a static field.
 */
namespace com.lanlato.VHost.VHostSocket.ServerManager
{

    public class ServerVersion
    {
        private static string m_ServerVersion = "7.0.8.3";

        public static string getServerVersion() {
            return m_ServerVersion;
        }
    }
}
