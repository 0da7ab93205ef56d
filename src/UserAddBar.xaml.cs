/*
 * Shows one user as a bar with a photo decoded from base64 text, the nickname and an action button
 * whose label follows the friendship state. The constructor links the UserInfo back to this bar,
 * loads the photo, raises the IsFriend notification (which also refreshes the button label) and
 * sets the button's visibility. The action button either adds the user to the roster and
 * subscribes, or switches the main window to a private chat. The agree and deny buttons answer a
 * subscription request. Hovering over the photo records a screen point, and Menu_Click opens a
 * borderless profile card there, keeping at most one such card open through confirmWindow.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrarozaCommon;
using System.ComponentModel;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.iq.roster;
using agsXMPP;
using agsXMPP.protocol.client;

namespace KChat
{
    /// <summary>
    /// UserAddBar.xaml 的交互逻辑
    /// </summary>
    public partial class UserAddBar : UserControl, INotifyPropertyChanged
    {
        private const string ADDFRIEND = "加为好友";
        private const string BEGINCHAT = "开始聊天";
        #region change ui
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// A change to "IsFriend" also raises "OperationButtonString", because that label is
        /// computed from IsFriend and has no notification of its own.
        /// </summary>
        public void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            if (info == "IsFriend")
                this.OnPropertyChanged("OperationButtonString");

        }
        #endregion
        private UserInfo userInfo;
        private KChatConnection Connection;
        /// <summary>
        /// The profile card window last opened by Menu_Click; it is closed before a new one is
        /// created.
        /// </summary>
        private Window confirmWindow;
        public UserInfo UserInfo
        {
            get
            {
                return userInfo;
            }
        }
        public bool IsFriend
        {
            get
            {
                return userInfo.IsFriend;
            }
        }
        /// <summary>
        /// This has no backing field, so bindings see a new value only after
        /// OnPropertyChanged("IsFriend").
        /// </summary>
        public string OperationButtonString
        {
            get
            {
                if (IsFriend)
                {
                    return BEGINCHAT;
                }
                return ADDFRIEND;
            }
        }
        /// <summary>
        /// Stays at (0,0) until the pointer first enters the photo, so a card opened before that
        /// appears at the screen's top-left corner.
        /// </summary>
        System.Windows.Point point=new System.Windows.Point();
        /// <summary>
        /// 默认指定对应的控件
        /// </summary>
        public UserAddBar(UserInfo aUserInfo,bool bActive,KChatConnection aConnection)
        {
            InitializeComponent();
            userInfo = aUserInfo;
            // This back-link is what the next lines use to reach the image control.
            userInfo.UserAddBar = this;
            // Only an empty string skips decoding, and the image then keeps its XAML default; any
            // other value goes through GetImageFromBase64.
            if (userInfo.Pictu!= "")
            {
                userInfo.UserAddBar.ima.Source = ChangeBitmapToImageSource(GetImageFromBase64(userInfo.Pictu));
            }
            // Raised only after userInfo is assigned, since the IsFriend and label getters read
            // it.
            OnPropertyChanged("IsFriend");
            txtUserName.Text = aUserInfo.NickName;
            Connection = aConnection;
            SwitchToActive(bActive);
        }
        /// <summary>
        /// Consumes its argument: the bitmap is disposed here, so callers must not use it
        /// afterwards.
        /// </summary>
        public ImageSource ChangeBitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap allocates a new GDI handle each call, which is why DeleteObject is
            // imported below to free it.
            IntPtr intptr = bitmap.GetHbitmap();

            /// ChangeBitmapToImageSource方法的返回值类型ImageSource类，
            /// ImageSource类是一个抽象类，不可以被直接实例化或者用于派生出一个直接子类。
            /// 但是可以使用类型转化，CreateBitmapSourceFromHBitmap方法返回值是继承ImageSource的，
            /// 可以转换为ImageSource类型

            ImageSource imageSource = System.Windows.Interop.
                Imaging.CreateBitmapSourceFromHBitmap(
                //声明非托管代码中的类型 IntPtr（两个平台大小一样，可互换）
                //将参数 bitmap 中托管代码类型 Bitmap 转换为非托管代码（GDI+位图）中的类型
                intptr,
                IntPtr.Zero,//改参数默认为 0 或者 Zero 
                Int32Rect.Empty,//将从源图像创建的（内存）对象的大小被设置为源图像的原始大小
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()
                );
            // imageSource keeps its own copy, so the GDI handle and the bitmap are released here.
            DeleteObject(intptr);
            bitmap.Dispose();

            return imageSource;//返回类型，转换为ImageSource类型
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Invalid base64 throws FormatException. The stream is left open because a GDI+ Bitmap
        /// needs its source stream for its whole lifetime; the bitmap is disposed after conversion
        /// in ChangeBitmapToImageSource.
        /// </summary>
        public System.Drawing.Bitmap GetImageFromBase64(string base64string)
        {
            byte[] arr = Convert.FromBase64String(base64string);
            MemoryStream ms = new MemoryStream(arr);
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(ms);
            return bmp;
        }
        /// <summary>
        /// 根据是否激活显示或隐藏按钮
        /// </summary>
        /// <param name="bActive"></param>
        public void SwitchToActive(bool bActive)
        {
            // Hidden rather than Collapsed keeps the button's layout space, so the bar does not
            // resize when it is toggled.
            if (bActive)
            {
                btnAdd.Visibility = Visibility.Visible;
            }
            else
            {
                btnAdd.Visibility = Visibility.Hidden;
            }
        }
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // A guest session cannot add or chat, so it quits to the login window and returns
            // before the Jid is read.
            if (plc.API.GetUsername().Equals("guest"))
            {
                plc.API.QuitAndShowLoginWindow();
                return;
            }
            var aJid = userInfo.Jid;
            Util.Log("btnAdd.Content=" + btnAdd.Content);
            // The branch goes by the button's current content, not by IsFriend directly; any
            // content other than ADDFRIEND opens a chat.
            if (btnAdd.Content.Equals(ADDFRIEND))
            {
                Connection.RosterManager.AddRosterItem(aJid);
                // Send a subscription request
                Connection.PresenceManager.Subscribe(aJid);
            }
            else
            {
                // The handler is called with null sender and args only to switch the main window's
                // view before the chat opens.
                KChatMainWnd.MainWnd.btnLatest_Click(null, null);// change the main window to open 
                KChatMainWnd.MainWnd.PrivateChatTo(aJid);
            }
        }

        private void btnAgree_Click(object sender, RoutedEventArgs e)
        {
            // A fresh PresenceManager over the same connection is built on each click instead of
            // using Connection.PresenceManager.
            agsXMPP.protocol.client.PresenceManager presenceManager = new agsXMPP.protocol.client.PresenceManager(Connection);
            presenceManager.ApproveSubscriptionRequest(userInfo.Jid);

        }

        private void btnDeny_Click(object sender, RoutedEventArgs e)
        {

            agsXMPP.protocol.client.PresenceManager presenceManager = new agsXMPP.protocol.client.PresenceManager(Connection);
            presenceManager.RefuseSubscriptionRequest(userInfo.Jid);


        }
        /// <summary>
        /// 创建任务窗口
        /// </summary>
        /// <param name="title">任务窗口的标题</param>
        /// <param name="content">任务窗口的内容</param>
        /// <param name="owner">任务窗体的Owner，即打开时依附的窗体</param>
        /// <returns></returns>
        private static Window GetWindow(string title, object content, Window owner)
        {
            // If setting the owner fails, the error is logged and the window is still returned;
            // any other failure during setup returns null.
            Window win = new Window();
            try
            {

                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                win.Content = content;
                win.Title = title;
                win.ResizeMode = ResizeMode.NoResize;
                win.SizeToContent = SizeToContent.WidthAndHeight;
                try
                {
                    win.Owner = owner;
                }
                catch (Exception e)
                {
                    Util.Log(e.ToString());
                }
                //KeyUp for Escape
                win.KeyUp += new System.Windows.Input.KeyEventHandler(window_KeyUp);
                return win;
            }
            catch (Exception)
            { return null; }
        }
        private static void window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // DialogResult can only be set on a window shown with ShowDialog, and otherwise throws
            // InvalidOperationException. That exception is logged and Close still runs. Cards
            // opened by Menu_Click use Show, so they take this path.
            if ((e.Key == Key.Escape) && (sender is Window))
            {
                try
                {
                    (sender as Window).DialogResult = false;
                }
                catch (Exception ex)
                {
                    Util.Log(ex.ToString());
                }
                (sender as Window).Close();
            }
        }
        private void Menu_Click(object sender, RoutedEventArgs e)
        {
            if (confirmWindow != null)
            {
                confirmWindow.Close();
            }
            FriendCards cards = new FriendCards(userInfo);
            confirmWindow = GetWindow("", cards, plc.API.GetMainWindow());
            confirmWindow.AllowDrop = false;
            confirmWindow.ShowInTaskbar = false;
            confirmWindow.WindowStyle = WindowStyle.None;
            confirmWindow.Width = 242;
            confirmWindow.Height = 146;
            // Manual overrides the CenterScreen set in GetWindow, so Left and Top take effect.
            confirmWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            confirmWindow.Left = point.X;
            confirmWindow.Top = point.Y;
            // Must be set before Show, and it requires WindowStyle.None, which is set above.
            confirmWindow.AllowsTransparency = true;
            confirmWindow.Show();

        }
        private void ima_MouseEnter(object sender, MouseEventArgs e)
        {
            // The pointer position is recorded on hover, in screen units as Left and Top take
            // them, so the profile card opens where the photo was entered.
            point = this.PointToScreen(e.MouseDevice.GetPosition(this));
            // Converts physical pixels to device-independent units; for example, at 150% scaling
            // the pixel (300,150) becomes (200,100).
            point = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(point);
        }
    }
}
