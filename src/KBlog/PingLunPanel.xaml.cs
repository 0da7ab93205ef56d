/*
 * Shows a list of status entries and a box for sending a new one. Sending goes through
 * SayInterface, which must be set before the button is used, and the text box is cleared only when
 * Say reports success. Update1 runs its change on the application's dispatcher, so it can be
 * called from any thread. It puts each new StatusBlock at the top and clears the list first unless
 * bAdded is true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;


namespace KChat.KBlog
{
    /// <summary>
    /// PingLunPanel.xaml 的交互逻辑
    /// </summary>
    public partial class PingLunPanel : UserControl
    {
        private Status status = null ;
        /// <summary>
        /// The StatusBlock passed to the constructor; this class only stores it.
        /// </summary>
        StatusBlock kStatu;
        private ISay sayInterface = null;
        public ISay SayInterface
        {
            get { return sayInterface; }
            set { sayInterface = value; }
        }

        public PingLunPanel(StatusBlock sta)
        {
            InitializeComponent();
            kStatu = sta;
        }

        /// <summary>
        /// 滚动条的显示触发
        /// </summary>
        /// <returns></returns>
        private bool NeedShowScrollBar()
        {
            if (scrollViewer.ExtentHeight > scrollViewer.ViewportHeight)
            {
                return true;
            }
            return false;
        }

        private void scrollViewer_MouseEnter(object sender, MouseEventArgs e)
        {
            // Tag becomes 1 only when the content is taller than the viewport; leaving resets it
            // to 0.
            if (NeedShowScrollBar())
            {
                scrollViewer.Tag = 1;
            }
            else
            {
                scrollViewer.Tag = 0;
            }
        }

        private void scrollViewer_MouseLeave(object sender, MouseEventArgs e)
        {
            scrollViewer.Tag = 0;
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            if (sayInterface.Say(content.Text))
            {
                content.Text = "";
            }
        }

        public void Update1(Status aStatus, bool bAdded )
        {
            if (Application.Current != null)
            {
                Dispatcher dispatcher = Application.Current.Dispatcher;
                // Invoke blocks the caller until the UI thread has made the change; when
                // Application.Current is null the update is dropped.
                dispatcher.Invoke(new Action(() =>
                {
                    if (!bAdded) 
                        PingContentStackPanel.Children.Clear();

                    StatusBlock kStatus = new StatusBlock();
                    kStatus.SetInfo1(aStatus);
                    // Index 0 keeps the newest entry at the top.
                    PingContentStackPanel.Children.Insert(0, kStatus);
                }));
            }
        }
    }
}
