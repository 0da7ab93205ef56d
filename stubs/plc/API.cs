// Stand-in for the host's plc.API: it answers what the host program has told it, and passes requests on to that program.
using System;
using System.Windows;

namespace plc
{
    public static class API
    {
        static string username = "guest";

        /// <summary>Set by the host program when someone signs in or out.</summary>
        public static string Username { get { return username; } set { username = value ?? "guest"; } }
        public static string Token { get; set; }
        public static string Mobile { get; set; }
        public static Window MainWindow { get; set; }
        /// <summary>The host program's sign-out and sign-in window.</summary>
        public static Action LoginWindowRequested { get; set; }
        /// <summary>The host program's way of showing the plug-in.</summary>
        public static Action ShowPluginWindow { get; set; }

        public static string GetUsername() { return username; }

        public static string GetToken() { return Token; }

        public static string GetMobile() { return Mobile; }

        public static Window GetMainWindow() { return MainWindow; }

        public static void QuitAndShowLoginWindow()
        {
            LoginWindowRequested?.Invoke();
        }
    }
}
