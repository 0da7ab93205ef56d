/*
 * Wraps one libcurl easy handle: the constructor makes sure global init has run and takes a
 * handle, SetOpt turns each managed value into the single pointer-sized argument curl_easy_setopt
 * receives, Perform runs the transfer, and Cleanup releases everything. Unmanaged string copies
 * collect in m_strings and are freed in Cleanup, while slists and callback delegates sit in m_kept
 * so they stay referenced as long as libcurl may use them. Options have to be set before Perform.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace KChat.Curl
{
    /// <summary>
    /// 一个 libcurl easy 句柄。Strings, lists and callbacks handed to SetOpt are kept alive until
    /// Cleanup, because libcurl reads them during Perform.
    /// </summary>
    public class Easy
    {
        /// <summary>
        /// The callback gets a managed copy of the size*nmemb bytes libcurl delivers, and its int
        /// result goes back to libcurl as the count of bytes taken; extraData is always null here.
        /// </summary>
        public delegate int WriteFunction(byte[] buf, int size, int nmemb, object extraData);
        /// <summary>
        /// The callback fills a buffer of size*nmemb bytes and returns how many bytes it wrote,
        /// which libcurl takes as the amount supplied.
        /// </summary>
        public delegate int ReadFunction(byte[] buf, int size, int nmemb, object extraData);

        /// <summary>
        /// Cdecl and UIntPtr for size_t match libcurl's transfer callback, size_t(char*, size_t,
        /// size_t, void*).
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate UIntPtr NativeTransfer(IntPtr data, UIntPtr size, UIntPtr nmemb, IntPtr userdata);

        /// <summary>
        /// Zero once Cleanup has run.
        /// </summary>
        private IntPtr m_pCURL;
        private readonly List<IntPtr> m_strings = new List<IntPtr>();
        private readonly List<object> m_kept = new List<object>();

        public Easy()
        {
            Curl.EnsureCurl();
            m_pCURL = External.curl_easy_init();
        }

        /// <summary>
        /// value is a string, a bool, an Slist, a WriteFunction or a ReadFunction.
        /// </summary>
        public CURLcode SetOpt(CURLoption option, object value)
        {
            IntPtr arg;
            if (value is string)
            {
                // The terminating "\0" is added before encoding because libcurl reads a C string;
                // "abc" becomes 4 bytes.
                byte[] bytes = Encoding.UTF8.GetBytes((string)value + "\0");
                arg = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, arg, bytes.Length);
                m_strings.Add(arg);
            }
            else if (value is bool)
            {
                // A bool travels as the long 1 or 0, as CURLOPT_POST and CURLOPT_FOLLOWLOCATION
                // expect.
                arg = new IntPtr((bool)value ? 1 : 0);
            }
            else if (value is Slist)
            {
                arg = ((Slist)value).GetHandle();
                // The Slist object stays referenced until Cleanup while libcurl holds its handle.
                m_kept.Add(value);
            }
            else if (value is WriteFunction)
            {
                WriteFunction write = (WriteFunction)value;
                arg = Callback((data, size, nmemb, userdata) =>
                {
                    // With size 1 and nmemb 512, 512 bytes are copied out of libcurl's buffer.
                    byte[] buf = new byte[(int)size * (int)nmemb];
                    Marshal.Copy(data, buf, 0, buf.Length);
                    return (UIntPtr)(uint)write(buf, (int)size, (int)nmemb, null);
                });
            }
            else if (value is ReadFunction)
            {
                ReadFunction read = (ReadFunction)value;
                arg = Callback((data, size, nmemb, userdata) =>
                {
                    byte[] buf = new byte[(int)size * (int)nmemb];
                    int count = read(buf, (int)size, (int)nmemb, null);
                    // At most the buffer's length is copied back, even if the callback reports a
                    // larger count.
                    Marshal.Copy(buf, 0, data, Math.Min(count, buf.Length));
                    return (UIntPtr)(uint)count;
                });
            }
            else
            {
                // Any other type, a null value included, throws before libcurl is called.
                throw new ArgumentException("unsupported value for " + option, "value");
            }
            return External.curl_easy_setopt(m_pCURL, option, arg);
        }

        /// <summary>
        /// The delegate is stored so the garbage collector keeps it while libcurl holds the
        /// function pointer made from it.
        /// </summary>
        private IntPtr Callback(NativeTransfer callback)
        {
            m_kept.Add(callback);
            return Marshal.GetFunctionPointerForDelegate(callback);
        }

        public CURLcode Perform()
        {
            return External.curl_easy_perform(m_pCURL);
        }

        public void Cleanup()
        {
            if (m_pCURL != IntPtr.Zero)
            {
                // The handle goes first, then the memory and objects it could still point to.
                External.curl_easy_cleanup(m_pCURL);
                m_pCURL = IntPtr.Zero;
            }
            foreach (IntPtr p in m_strings)
            {
                Marshal.FreeHGlobal(p);
            }
            m_strings.Clear();
            m_kept.Clear();
        }
    }
}
