// Stand-in for the desktop host program: one window that holds the KChat plug-in under its title with a
// 注销 button, and a sign-in window holding KChat.TempLogin. What the sign-in window takes becomes what
// plc.API answers. "BrarozaHQLoader.exe TYPE ID" hands the plug-in NotifySpecific(TYPE, {.., .., ID}) once
// the window is up: 1 adds the friend ID, 2 opens a chat with ID.
using System;
using System.Windows;
using System.Windows.Controls;
using plc;

namespace BrarozaHQLoader
{
    public static class Host
    {
        static KChat.Plugin plugin;
        static Window mainWindow;

        [STAThread]
        public static void Main(string[] args)
        {
            Application app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;

            plugin = new KChat.Plugin();
            PluginUC uc = plugin.GetPluginUserControl();
            mainWindow = new Window();
            mainWindow.Title = uc.WindowTitle;
            Button signOut = new Button();
            signOut.Content = "注销";
            signOut.HorizontalAlignment = HorizontalAlignment.Right;
            signOut.Click += (sender, e) => API.QuitAndShowLoginWindow();
            DockPanel.SetDock(signOut, Dock.Top);
            DockPanel panel = new DockPanel();
            panel.Children.Add(signOut);
            panel.Children.Add(uc);
            mainWindow.Content = panel;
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
            if (args.Length == 2)
            {
                plugin.NotifySpecific(int.Parse(args[0]), new object[] { null, null, args[1] });
            }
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

        /// <summary>The sign-in window; closing it without signing in signs the guest in.</summary>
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
            else
            {
                plugin.Notify(1, new object[] { "guest", true });
            }
        }
    }
}
