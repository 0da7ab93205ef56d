namespace KChat.Curl
{
    /// <summary>
    /// libcurl 的全局初始化
    /// </summary>
    public class Curl
    {
        /// <summary>
        /// CURL_GLOBAL_ALL: SSL and the Win32 socket library.
        /// </summary>
        public const int CURL_GLOBAL_ALL = 3;
        private static bool initialized = false;
        private static readonly object initLock = new object();

        /// <summary>
        /// Runs curl_global_init once; later calls return CURLE_OK without calling it again.
        /// </summary>
        public static CURLcode GlobalInit(int flags)
        {
            lock (initLock)
            {
                if (initialized)
                {
                    return CURLcode.CURLE_OK;
                }
                CURLcode code = External.curl_global_init(flags);
                initialized = code == CURLcode.CURLE_OK;
                return code;
            }
        }

        /// <summary>
        /// Makes sure libcurl was initialized before a handle or list is made.
        /// </summary>
        public static void EnsureCurl()
        {
            GlobalInit(CURL_GLOBAL_ALL);
        }
    }
}
