/*
 * Fills a contact card from a UserInfo: the nickname falls back to the JID's user part, and the
 * bare JID and note are shown. The avatar is decoded from base64 image data in Pictu, or comes
 * from the bundled online.png when that is null or empty.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace KChat
{
    /// <summary>
    /// 名片：头像、昵称、JID、签名
    /// </summary>
    public partial class FriendCards : UserControl
    {
        public FriendCards(UserInfo userInfo)
        {
            InitializeComponent();
            txtNickName.Text = userInfo.NickName ?? userInfo.Jid.User;
            txtJid.Text = userInfo.Jid.Bare;
            txtNote.Text = userInfo.Note;
            if (!string.IsNullOrEmpty(userInfo.Pictu))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(Convert.FromBase64String(userInfo.Pictu));
                image.EndInit();
                userImage.Source = image;
            }
            else
            {
                userImage.Source = new BitmapImage(new Uri("pack://application:,,,/KChat;component/Image/online.png", UriKind.RelativeOrAbsolute));
            }
        }
    }
}
