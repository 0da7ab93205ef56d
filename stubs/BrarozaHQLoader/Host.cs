// Stand-in for the desktop host program: one window that holds the KChat plug-in under its title, and a
// sign-in window holding KChat.TempLogin. What the sign-in window takes becomes what plc.API answers.
using System;
using System.Windows;
using plc;

namespace BrarozaHQLoader
{
    public static class Host
    {
        static KChat.Plugin plugin;
        static Window mainWindow;

        [STAThread]
        public static void Main()
        {
            Application app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;

            plugin = new KChat.Plugin();
            PluginUC uc = plugin.GetPluginUserControl();
            mainWindow = new Window();
            mainWindow.Title = uc.WindowTitle;
            mainWindow.Content = uc;
            mainWindow.Width = 420;
            mainWindow.Height = 640;
            mainWindow.Icon = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/BrarozaHQLoader;component/BrarozaHQ.ico", UriKind.RelativeOrAbsolute));

            API.MainWindow = mainWindow;
            API.ShowPluginWindow = () =>
            {
                mainWindow.Show();
                mainWindow.Activate();
            };
            API.LoginWindowRequested = () =>
            {
                SignOut();
                SignIn();
            };

            mainWindow.Show();
            SignIn();
            app.Run(mainWindow);
        }

        static void SignOut()
        {
            if (API.GetUsername() != "guest")
            {
                plugin.Notify(2, new object[] { API.GetUsername() });
            }
            API.Username = null;
            API.Token = null;
        }

        /// <summary>The sign-in window; closing it without signing in leaves the guest account.</summary>
        static void SignIn()
        {
            KChat.TempLogin login = new KChat.TempLogin();
            Window window = new Window();
            window.Title = "登录";
            window.Content = login;
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.ResizeMode = ResizeMode.NoResize;
            window.Owner = mainWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ShowDialog();
            if (!string.IsNullOrEmpty(login.username))
            {
                API.Username = login.username;
                API.Token = login.password;
                plugin.Notify(1, new object[] { login.username, false });
            }
        }
    }
}
