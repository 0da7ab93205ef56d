/*
 * Declares the libcurl entry points that the wrappers call, each imported with the Cdecl
 * convention from the library named by LIBCURL. The two slist functions get managed names of their
 * own and are mapped onto libcurl's exports through EntryPoint.
 */
using System;
using System.Runtime.InteropServices;

namespace KChat.Curl
{
    /// <summary>
    /// libcurl 的导出函数
    /// </summary>
    internal static class External
    {
        /// <summary>
        /// The name has no extension, so the platform loader resolves the file, such as libcurl.dll
        /// on Windows.
        /// </summary>
        private const string LIBCURL = "libcurl";

        [DllImport(LIBCURL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern CURLcode curl_global_init(int flags);

        [DllImport(LIBCURL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr curl_easy_init();

        /// <summary>
        /// Every option value passes as one pointer-sized argument: a long, a char*, a list or a
        /// callback.
        /// </summary>
        [DllImport(LIBCURL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern CURLcode curl_easy_setopt(IntPtr handle, CURLoption option, IntPtr value);

        [DllImport(LIBCURL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern CURLcode curl_easy_perform(IntPtr handle);

        [DllImport(LIBCURL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void curl_easy_cleanup(IntPtr handle);

        /// <summary>
        /// libcurl copies the string and returns the new list head, or null on failure; the string
        /// is marshalled as ANSI, the DllImport default.
        /// </summary>
        [DllImport(LIBCURL, EntryPoint = "curl_slist_append", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr curl_shim_add_string_to_slist(IntPtr list, string str);

        /// <summary>
        /// Frees the whole list along with its strings.
        /// </summary>
        [DllImport(LIBCURL, EntryPoint = "curl_slist_free_all", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void curl_shim_free_slist(IntPtr list);
    }
}
