/*
 * Each instance takes the next id from a static counter, hooks the owner window's message
 * procedure, then registers the key with that id. A failed registration is only logged, and the
 * hook stays in place. Unregister removes the registration and the hook.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace KChat
{
    /// <summary>
    /// 系统热键。Registered with user32 for the window that holds the control; WM_HOTKEY arrives
    /// through that window's HwndSource and raises OnHotKey.
    /// </summary>
    public class HotKeys
    {
        [Flags]
        public enum KeyFlags
        {
            MOD_ALT = 0x1,
            MOD_SHIFT = 0x4
        }

        public delegate void OnHotkeyEventHandler();
        public event OnHotkeyEventHandler OnHotKey;

        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// Shared by every instance so each hot key gets its own id; the first gets 0x3001.
        /// </summary>
        private static int lastId = 0x3000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, KeyFlags fsModifiers, System.Windows.Forms.Keys vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly IntPtr handle;
        private readonly HwndSource source;
        private readonly int id;

        public HotKeys(KChatMainWnd owner, KeyFlags flags, System.Windows.Forms.Keys key)
        {
            Window window = Window.GetWindow(owner);
            // EnsureHandle creates the window handle even if the window isn't shown yet, so
            // registration can happen before Show.
            handle = new WindowInteropHelper(window).EnsureHandle();
            source = HwndSource.FromHwnd(handle);
            source.AddHook(WndProc);
            id = ++lastId;
            if (!RegisterHotKey(handle, id, flags, key))
            {
                BrarozaCommon.Util.Log("热键注册失败:" + Marshal.GetLastWin32Error());
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_HOTKEY's wParam carries the id given to RegisterHotKey, which tells this key
            // apart from others registered on the same window.
            if (msg == WM_HOTKEY && wParam.ToInt32() == id)
            {
                handled = true;
                if (OnHotKey != null)
                {
                    OnHotKey();
                }
            }
            return IntPtr.Zero;
        }

        public void Unregister()
        {
            UnregisterHotKey(handle, id);
            source.RemoveHook(WndProc);
        }
    }
}
