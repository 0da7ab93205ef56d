/*
 * Displays one contact row, whose label comes from a UserInfo and whose behaviour depends on an
 * integer Type. Type 0 shows the delete menu item and opens a private chat on double-click, while
 * other values send the context-menu delete to different friend-panel calls. Setters raise
 * PropertyChanged so bound views refresh the name, the type and the menu-open flag. Double-clicks
 * are detected by counting left presses inside a 300 ms window. Hovering records a position that
 * the card menu uses to place a borderless FriendCards window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.ComponentModel;
using BrarozaCommon;
using System.Windows.Threading;


namespace KChat
{
    /// <summary>
    /// UserBar.xaml 的交互逻辑
    /// </summary>
    public partial class UserBar : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string info)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(info));
            }
        }

        private UserInfo userInfo;
        public UserInfo UserInfo
        {
            get
            {
                return userInfo;
            }
            set
            {
                userInfo = value;
                // Raises "Username" rather than "UserInfo" because the shown name is derived from
                // userInfo, so bindings on Username re-read NickName.
                OnPropertyChanged("Username");
            }
        }

        public string Username
        {
            get
            {
                // Returns a fixed placeholder while no UserInfo has been assigned.
                if (userInfo == null)
                    return "未知名字";
                return userInfo.NickName;
            }
        }

        private int type;
        public int Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
                OnPropertyChanged("Type");
                // Type 0 shows deleteName and makes the context menu 60 high to fit the extra
                // item; any other value hides it and shrinks the menu to 40.
                if (type == 0)
                {
                    this.deleteName.Visibility = Visibility.Visible;
                    contextmenu.Height = 60;
                }
                else
                {
                    this.deleteName.Visibility = Visibility.Collapsed;
                    contextmenu.Height = 40;
                }
            }
        }


        private bool isContextMenuOpend = false;
        public bool IsContextMenuOpend
        {
            get
            {
                return isContextMenuOpend;
            }
            set
            {
                isContextMenuOpend = value;
                OnPropertyChanged("IsContextMenuOpend");
            }
        }

        public UserBar()
        {
            InitializeComponent();
            // Set after InitializeComponent because the Type setter touches deleteName and
            // contextmenu, which are null until then.
            Type = 0;
        }

        private void Button_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only Type 0 rows open a chat: it switches to the latest-conversations view first,
            // then starts a private chat with this contact's Jid.
            if (Type == 0)
            {
                KChatMainWnd.MainWnd.btnLatest_Click(null,null);
                KChatMainWnd.MainWnd.PrivateChatTo(userInfo.Jid);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)//确认好友申请
        {
            KChatMainWnd.MainWnd.FriendPanel.ConfirmReq(userInfo.Jid);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            KChatMainWnd.MainWnd.FriendPanel.DenyReq(userInfo.Jid);
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)//删除好友
        {
            KChatMainWnd.MainWnd.FriendPanel.DeleteFriend(userInfo.Jid);
            // Besides deleting the friend, also drops the Jid from the panel's list through
            // RemoveFromMyReqList.
            KChatMainWnd.MainWnd.FriendPanel.RemoveFromMyReqList(userInfo.Jid);
        }

        private void contextmenu_Opened(object sender, RoutedEventArgs e)
        {
            IsContextMenuOpend = true;
        }

        private void contextmenu_Closed(object sender, RoutedEventArgs e)
        {
            IsContextMenuOpend = false;
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Answering No returns without changes; only Yes continues.
            if (MessageBox.Show("您确定要删除该联系人?", "提示", 
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == 
                MessageBoxResult.No)
                return;
            // Type 0 deletes the friend, -1 deletes and also calls RemoveFromMyReqList, and any
            // other type denies the request instead of deleting.
            if (Type == 0)
            {
                KChatMainWnd.MainWnd.FriendPanel.DeleteFriend(userInfo.Jid);
                
            }
            else if (Type == -1)
            {
                KChatMainWnd.MainWnd.FriendPanel.DeleteFriend(userInfo.Jid);
                KChatMainWnd.MainWnd.FriendPanel.RemoveFromMyReqList(userInfo.Jid);
            }
            else
            {
                KChatMainWnd.MainWnd.FriendPanel.DenyReq(userInfo.Jid);
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
        }

       

        /// <summary>
        /// Press counter shared by this handler and the timers it starts.
        /// </summary>
        private int num = 0;
        private void ima_leftDoubleClick(object sender, MouseButtonEventArgs e)
        {
            num++;
            // Each press starts its own 300 ms timer; when it fires, it stops itself and resets
            // the count, so a second press must come before then.
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 0, 0, 300);
            timer.Tick += (s, e1) =>
            {
                timer.IsEnabled = false;
                num = 0;
            };
            timer.IsEnabled = true;

            // Example: the first press makes num 1, which is odd, so nothing happens; a second
            // press within 300 ms makes num 2, which stops this press's timer, resets num and runs
            // the double-click action. If 300 ms pass first, num returns to 0 and the next press
            // counts as 1.
            if (num % 2 == 0)
            {
                timer.IsEnabled = false;
                num = 0;
                //双击事件  
                try
                {
                    // Any exception from the double-click action is logged instead of escaping the
                    // mouse handler.
                    Button_MouseDoubleClick(null, null);
                }
                catch (Exception ex)
                {
                    BrarozaCommon.Util.Log(ex.ToString());
                }
            }
        }


        private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Uses the tunnelling Preview event so the press is counted before child elements can
            // handle it.
            ima_leftDoubleClick(null, null);
        }
        Point point = new Point();
        /// <summary>
        /// Menu_Click uses this position as the card's Left and Top, so it is kept in screen units.
        /// </summary>
        private void ima_MouseEnter(object sender, MouseEventArgs e)
        {
              // PointToScreen gives device pixels; the next line converts them with
              // TransformFromDevice so they match Window Left/Top under DPI scaling.
              point = this.PointToScreen(e.MouseDevice.GetPosition(this));
              point = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(point);
        }

        /// <summary>
        /// Builds a non-resizable, content-sized window centered on screen that closes on Escape; a
        /// failure to set Owner is only logged, and any other failure returns null.
        /// </summary>
        private static Window GetWindow(string title, object content, Window owner)
        {
            Window window = new Window();
            try
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                window.Content = content;
                window.Title = title;

                window.ResizeMode = ResizeMode.NoResize;
                window.SizeToContent = SizeToContent.WidthAndHeight;
                try
                {
                    window.Owner = owner;
                }
                catch (Exception ex)
                {
                    BrarozaCommon.Util.Log(ex.ToString());
                }

                window.KeyUp += new KeyEventHandler(window_KeyUp);
                return window;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void window_KeyUp(object sender, KeyEventArgs e)
        {
            // Setting DialogResult throws on a window opened with Show rather than ShowDialog;
            // that error is logged and the window is closed anyway.
            if (e.Key == Key.Escape && sender is Window)
            {
                try
                {
                    (sender as Window).DialogResult = false;
                }
                catch (Exception ex)
                {
                    BrarozaCommon.Util.Log(ex.ToString());
                }
                (sender as Window).Close();
            }
        }

        Window confirmWindow;//保证多次点击只开启一个窗口
        private void Menu_Click(object sender, RoutedEventArgs e)//菜单事件
        {
            
            //名片界面
            if (confirmWindow != null)
                confirmWindow.Close();
            FriendCards friendCards = new FriendCards(userInfo);
            confirmWindow = GetWindow("", friendCards, plc.API.GetMainWindow());
            confirmWindow.AllowDrop = false;
            confirmWindow.ShowInTaskbar = false;
            confirmWindow.WindowStyle = WindowStyle.None;

            // A fixed size and manual placement at the last hover point replace the centred layout
            // that GetWindow set up.
            confirmWindow.Width = 242;
            confirmWindow.Height = 146;
            confirmWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            confirmWindow.Left = point.X;
            confirmWindow.Top = point.Y;
            // AllowsTransparency needs WindowStyle None and must be set before the window is
            // shown, so it comes after the style change and before Show.
            confirmWindow.AllowsTransparency = true;
            confirmWindow.Show();
        }
    }
}
