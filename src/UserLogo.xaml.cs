/*
 * A contact avatar on the chat page. The constructor links itself back through UserInfo.UserLogo,
 * and IsSelected switches the background between a light blue and transparent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace KChat
{
    /// <summary>
    /// 聊天页面左侧的联系人头像，带未读消息数
    /// </summary>
    public partial class UserLogo : UserControl
    {
        private static readonly Brush SelectedBrush = new SolidColorBrush(Color.FromArgb(255, 0xE5, 0xF3, 0xFB));
        private UserInfo userInfo;

        public UserLogo(UserInfo aUserInfo, ChatPanel aChatPanel)
        {
            InitializeComponent();
            userInfo = aUserInfo;
            userInfo.UserLogo = this;
        }

        public UserInfo UserInfo
        {
            get { return userInfo; }
        }

        public bool IsSelected
        {
            set { GridUser.Background = value ? SelectedBrush : Brushes.Transparent; }
        }

        /// <summary>
        /// Shows the contact's unread offline messages; none hides the badge.
        /// </summary>
        public void InvalidateOfflineMsgCount()
        {
            int count = userInfo.localOffLineMessagesCount;
            badgeCount.Text = count.ToString();
            // Hidden rather than Collapsed keeps the badge's space in the layout, so the avatar
            // doesn't shift when the count falls to zero.
            badge.Visibility = count > 0 ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// 黑白处理，同 KChatMainWnd.ToGray
        /// </summary>
        public System.Drawing.Bitmap ToGray(System.Drawing.Bitmap bmp, int mode)
        {
            // Passes the work to the main window's ToGray with the same mode.
            return KChatMainWnd.MainWnd.ToGray(bmp, mode);
        }
    }
}
