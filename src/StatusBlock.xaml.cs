/*
 * Shows one microblog entry and serves as the ISay target of its comment window. The comment
 * button opens a window around a PingLunPanel tied to this block, and what that panel sends
 * returns through Say, which posts a comment on the stored status through the main window's
 * KBlogManager. Retweet also passes the stored status to KBlogManager.
 */
using System.Windows;
using System.Windows.Controls;

namespace KChat
{
    /// <summary>
    /// 一条微博的显示，带转发和评论按钮；评论窗口以它为发送对象
    /// </summary>
    public partial class StatusBlock : UserControl, ISay
    {
        private Status status;

        public StatusBlock()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns false for an entry with no text. An entry without an id (a server error) gets
        /// no buttons.
        /// </summary>
        public bool SetInfo(Status aStatus)
        {
            // SetInfo1 stores the status and collapses the buttons, so they become visible again
            // only through the next line, for an entry with an id.
            SetInfo1(aStatus);
            buttons.Visibility = aStatus.Id != 0 ? Visibility.Visible : Visibility.Collapsed;
            return !string.IsNullOrEmpty(aStatus.Text);
        }

        /// <summary>
        /// 只显示内容，不带按钮
        /// </summary>
        public void SetInfo1(Status aStatus)
        {
            status = aStatus;
            txtUser.Text = aStatus.User;
            txtTime.Text = aStatus.CreatedAt;
            txtText.Text = aStatus.Text;
            buttons.Visibility = Visibility.Collapsed;
        }

        private void btnRetweet_Click(object sender, RoutedEventArgs e)
        {
            KChatMainWnd.MainWnd.KBlogManager.Retweet(status);
        }

        private void btnPingLun_Click(object sender, RoutedEventArgs e)
        {
            KChat.KBlog.PingLunPanel panel = new KChat.KBlog.PingLunPanel(this);
            panel.SayInterface = this;
            Window window = new Window();
            window.Title = "评论";
            window.Content = panel;
            window.Width = 320;
            window.Height = 300;
            window.Owner = Window.GetWindow(this);
            window.Show();
            panel.Update1(status, false);
        }

        /// <summary>
        /// 评论这条微博
        /// </summary>
        public bool Say(string content)
        {
            return KChatMainWnd.MainWnd.KBlogManager.PingLun(status, content);
        }
    }
}
