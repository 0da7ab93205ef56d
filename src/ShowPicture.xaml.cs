/*
 * Shows an image's bitmap at its natural size, without stretching, and closes the hosting window
 * on a double click. Each click raises a counter and starts its own 300 ms timer that resets the
 * counter. The window closes when the count becomes even.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KChat
{
    /// <summary>
    /// Interaction logic for ShowPicture.xaml
    /// </summary>
    public partial class ShowPicture : UserControl
    {
        private int num;

        public ShowPicture(Image image)
        {
            this.InitializeComponent();
            // The cast throws if the image's source is not a BitmapSource.
            BitmapSource bitmap = (BitmapSource)image.Source;
            Picture.Source = bitmap;
            Picture.Stretch = Stretch.None;
            Picture.ToolTip = "双击可关闭";
            
        }

        public ShowPicture()
        {
            InitializeComponent();
        }

        private void Picture_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            num++;
            // Every click creates a new timer, and any earlier timer that is still running can
            // reset num as well.
            System.Windows.Threading.DispatcherTimer tm = new System.Windows.Threading.DispatcherTimer();
            tm.Interval = new TimeSpan(0, 0, 0, 0, 300);
            tm.Tick += new EventHandler(
                (object s, EventArgs e1) =>
                {
                    tm.IsEnabled = false;
                    num = 0;
                });
            tm.IsEnabled = true;
            // For example, the first click sets num to 1, and a second click within 300 ms makes
            // it 2, so the window closes.
            if (num % 2 == 0)
            {
                tm.IsEnabled = false;
                num = 0;
                // This cast requires the control to be the direct content of a Window.
                Window curWindow = (Window)this.Parent;
                curWindow.Close();
            }
        }


    }
}
