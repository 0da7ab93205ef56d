/*
 * Holds a native curl string list pointer that starts as zero and grows through Append, and frees
 * it once, either explicitly through FreeAll or from the finalizer.
 */
using System;

namespace KChat.Curl
{
    /// <summary>
    /// Wraps a native curl string list.
    /// </summary>
    public class Slist
    {
        // memeber variables
        private IntPtr m_pStringList;

        public Slist()
        {
            Curl.EnsureCurl();
            m_pStringList = IntPtr.Zero;
        }
        ~Slist()
        {
            Dispose(false);
        }

        
        public void Append(string str)
        {
            // The native call takes the current head, which is zero for an empty list, and the
            // returned pointer replaces it.
            m_pStringList = External.curl_shim_add_string_to_slist(m_pStringList, str);
        }
        public void FreeAll()
        {
            // Suppressing finalization first means the finalizer won't free the list again later.
            System.GC.SuppressFinalize(this);
            Dispose(true);
        }

        internal IntPtr GetHandle()
        {
            return m_pStringList;
        }
        // private methods
        private void Dispose(bool disposing)
        {
            lock (this)
            {
                if (m_pStringList != IntPtr.Zero)
                {
                    External.curl_shim_free_slist(m_pStringList);
                    m_pStringList = IntPtr.Zero;
                }
            }
        }
    }
}
