/*
 * Builds the pop-up windows ChatPanel opens, such as the picture viewer. GetWindow makes a
 * centered, fixed-size window that sizes to its content, loads its icon from a pack URI through
 * getImageSource, and closes on Escape through window_KeyUp.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Drawing;
using System.Windows.Forms;
using plc;

namespace KChat
{
    public partial class ChatPanel 
    {
        private static Window GetWindow(string title, object content, Window owner)
        {

            Window window = new Window();
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Uri uri = new Uri("pack://application:,,,/BrarozaHQLoader;component/BrarozaHQ.ico", UriKind.RelativeOrAbsolute);
            window.Icon = getImageSource(uri);
            window.Content = content;
            window.Title = title;
            window.ResizeMode = ResizeMode.NoResize;
            window.SizeToContent = SizeToContent.WidthAndHeight;
            // WPF throws when Owner is set to a window that has not been shown. The error is only
            // logged, and the window is returned without an owner.
            try
            {
                window.Owner = owner;
            }
            catch (Exception error)
            {
                BrarozaCommon.Util.Log(error.ToString());
            }
            window.KeyUp += new System.Windows.Input.KeyEventHandler(window_KeyUp);
            return window;
        }

        
        static void window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                if (sender is Window)
                {
                    // Setting DialogResult throws unless the window was opened with ShowDialog, as
                    // with the Show call in MasterImage_MouseLeftButtonDown. The error is logged
                    // and Close still runs.
                    try
                    {
                        (sender as Window).DialogResult = false;
                    }
                    catch (Exception error)
                    {
                        BrarozaCommon.Util.Log(error.ToString());
                    }
                    (sender as Window).Close();
                }
            }
        }
        static BitmapImage getImageSource(Uri uri)
        {
            BitmapImage image = new BitmapImage();

            image.BeginInit();
            image.UriSource = uri;
            image.EndInit();

            return image;
        }
    }
}
