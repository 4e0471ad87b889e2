/*
 * Keeps a reuse pool of WebSitesManager objects. Five are made up front. getInstance takes the
 * first non-null slot, or makes a fresh one when every slot is empty. putInstance stores one back
 * in the first empty slot.
 */
using com.lanlato.VHost.VHostSocket.VHostManager;

namespace com.lanlato.vhost.VHostSocket.VHostSystemService
{
    public static class VHostManagerPool
    {
        private static WebSitesManager[] m_Pool;

        static VHostManagerPool() {
            m_Pool = new WebSitesManager[5];
            for (int i = 0; i < m_Pool.Length; i++) {
                m_Pool[i] = new WebSitesManager();
            }
        }
        public static WebSitesManager getInstance() {
            WebSitesManager vm = null;
            for (int i = 0; i < m_Pool.Length; i++) {
                if (m_Pool[i] != null) {
                    vm = m_Pool[i];
                    m_Pool[i] = null;
                    break;
                }
            }
            if (vm == null) {
                return new WebSitesManager();
            } else
                return vm;
        }

        /// <summary>
        /// If all five slots are already filled, vm is not stored and is simply dropped.
        /// </summary>
        public static void putInstance(WebSitesManager vm) {
            for (int i = 0; i < m_Pool.Length; i++) {
                if (m_Pool[i] == null) {
                    m_Pool[i] = vm;
                    break;
                }
            }
            vm = null;
        }

    }
}
