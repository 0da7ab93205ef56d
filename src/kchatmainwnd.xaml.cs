/*
 * Hosts the chat plugin's main view. The constructor reads the chat server endpoint and the
 * microblog URL from the XML config file, creates the XMPP connection and the panels, wires the
 * connection events and starts a login. Presence, auth-error and login callbacks are marshalled
 * onto the WPF Dispatcher before they touch controls, while roster and message callbacks go
 * straight to the panels. Four tab buttons swap one panel into contentGrid, and a disabled button
 * marks the active tab. An Alt+Shift+Z hotkey opens a capture dialog whose image is saved, copied
 * to the clipboard and inserted into the chat input box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;

namespace KChat
{
    public partial class KChatMainWnd : plc.PluginUC
    {
        private const int WM_SIZING = 0x0214;

        /// <summary>
        /// GetServerAddress and GetIssueServer both read this one file under the application base
        /// directory. It is public and static, so changing it before a window is constructed
        /// redirects both reads.
        /// </summary>
        public static string CONFIG_FILE = @System.AppDomain.CurrentDomain.BaseDirectory + @"Plugins\KChat\setting\config.xml";
        private KChatConnection kchatConnection;
        /// <summary>
        /// The setter lets other code swap the connection, but the handlers wired in the
        /// constructor stay attached to the original object.
        /// </summary>
        public KChatConnection KchatConnection
        {
            get { return kchatConnection; }
            set { kchatConnection = value; }
        }
        /// <summary>
        /// Stays null unless GetServerAddress finds a valid ip and port. While it is null, Login
        /// refuses to start.
        /// </summary>
        IPEndPoint ipendpoint;
        /// <summary>
        /// Holds the optional realip attribute. It is null when the attribute is absent and is
        /// passed as it is to the KChatConnection constructor.
        /// </summary>
        string realip;
        string loginUsername;
        public ChatPanel chatPanel;
        FriendPanel friendPanel;
        public MyPanel myPanel;
        IssuePanel issuePanel;
        KChat.KBlog.PingLunPanel pinglunPanel;
        public FacePanel facepanel;
        public FriendPanel FriendPanel
        {
            get { return friendPanel; }
        }

        KBlogManager kBlogManager;
        public KBlogManager KBlogManager
        {
            get { return kBlogManager; }
        }

        /// <summary>
        /// Lock object paired with que. OnLogin holds it while it switches IsLogIn to true and
        /// drains the queue.
        /// </summary>
        public object ob = new object();
        /// <summary>
        /// Holds pending calls as {MethodDelegate, Jid} pairs. They run in insertion order once a
        /// login succeeds.
        /// </summary>
        public Queue<object[]> que = new Queue<object[]>();
        public delegate void MethodDelegate(agsXMPP.Jid jid);

        /// <summary>
        /// Set by each constructor call, so MainWnd returns the most recently created window.
        /// </summary>
        static KChatMainWnd mainWnd;
        public static KChatMainWnd MainWnd
        {
            get
            {
                return KChatMainWnd.mainWnd;
            }
        }

        int blogin;
        UserInfo userInfo;

        /// <summary>
        /// These three are refreshed whenever btnLatest_Click switches tabs, and they feed the
        /// unread badge.
        /// </summary>
        int messListCount;
        List<agsXMPP.protocol.client.Message> allList;
        List<agsXMPP.protocol.client.Message> listMe;

        IntPtr handle;
        /// <summary>
        /// False while the capture dialog is open. Capture checks it to ignore a second hotkey
        /// press.
        /// </summary>
        bool canCapture = true;
        HotKeys hotKeys;
        /// <summary>
        /// Order matters here. The server address must be read before the connection is created,
        /// because realip feeds its constructor. The handlers are attached before any login, so
        /// OnLogin and OnAuthError cannot be missed.
        /// </summary>
        public KChatMainWnd()
        {
            this.InitializeComponent();

            KChatMainWnd.mainWnd = this;
            this.WindowTitle = "盈聊";

            ipendpoint = null;
            // A false return is only logged. ipendpoint then stays null and every later Login call
            // returns false.
            GetServerAddress();

            kchatConnection = new KChatConnection(realip);
            kchatConnection.OnLogin += new agsXMPP.ObjectHandler(kchatConnection_OnLogin);
            kchatConnection.OnAuthError += new agsXMPP.XmppElementHandler(kchatConnection_OnAuthError);
            kchatConnection.OnError += new agsXMPP.ErrorHandler(kchatConnection_OnError);
            kchatConnection.OnPresence += new agsXMPP.protocol.client.PresenceHandler(kchatConnection_OnPresence);
            kchatConnection.OnRosterStart += new agsXMPP.ObjectHandler(kchatConnection_OnRosterStart);
            kchatConnection.OnRosterEnd += new agsXMPP.ObjectHandler(kchatConnection_OnRosterEnd);
            kchatConnection.OnRosterItem += new agsXMPP.XmppClientConnection.RosterHandler(kchatConnection_OnRosterItem);
            kchatConnection.OnMessage += new agsXMPP.protocol.client.MessageHandler(kchatConnection_OnMessage);

            //默认打开最新动态
            btnLatest.IsEnabled = true;

            friendPanel = new FriendPanel(this);
            chatPanel = new ChatPanel(this);
            issuePanel = new IssuePanel(this);
            myPanel = new MyPanel(this);
            facepanel = new FacePanel(this);
            // KBlogManager is handed issuePanel, so the microblog server is read once it exists.
            GetIssueServer();

            //请求登录
            RequestLoginIfNotLogged();

            // The unread badge starts hidden. btnLatest_Click shows it when the count is positive.
            ellipse.Visibility = Visibility.Hidden;
            mess.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Only chat-type messages reach the chat panel, and other message types are dropped here.
        /// The panel is called on the connection's thread, not through the Dispatcher.
        /// </summary>
        void kchatConnection_OnMessage(object sender, agsXMPP.protocol.client.Message msg)
        {
            if (msg.Type == agsXMPP.protocol.client.MessageType.chat && chatPanel != null)
            {
                chatPanel.OnMessage(msg);
            }
            
        }

        /// <summary>
        /// Roster notifications go to friendPanel without Dispatcher marshalling, so it is called
        /// on whatever thread raises them.
        /// </summary>
        void kchatConnection_OnRosterStart(object sender)
        {
           friendPanel.RosterStart();
        }

        void kchatConnection_OnRosterEnd(object sender)
        {
            friendPanel.RosterEnd();
        }

        void kchatConnection_OnRosterItem(object sender, agsXMPP.protocol.iq.roster.RosterItem item)
        {
            friendPanel.RosterItemNotify(item);      
        }
        /// <summary>
        /// 黑白处理
        /// </summary>
        /// <param name="bmp">原始Bitmap</param>
        /// <param name="mode">0=加权平均值法 其他=平均值法</param>
        public unsafe System.Drawing.Bitmap ToGray(System.Drawing.Bitmap bmp, int mode)
        {
            BrarozaCommon.Util.Log("将彩色图片转为黑白");
            // A null input yields null, and so does any exception while the pixels are processed.
            if (bmp == null)
            {
                return null;
            }
            int w = bmp.Width, h = bmp.Height;
            byte cc = 0;
            try
            {
                // Locks the whole bitmap as 24-bit pixels, three bytes each in blue, green, red
                // order. The image is changed in place, and UnlockBits writes it back.
                System.Drawing.Imaging.BitmapData srcData =
               bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
               System.Drawing.Imaging.ImageLockMode.ReadWrite,
               System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                byte* pPixel = (byte*)srcData.Scan0.ToPointer();

                for (int y = 0; y < h; y++)
                {
                for (int x = 0; x < w; x++)
                {
                        // Worked example for pure red (B=0, G=0, R=255): weighted mode gives 255 ×
                        // 0.299 = 76.2, truncated to 76, while average mode gives 255 / 3 = 85.
                        if (mode == 0) //加权平均值法
                            cc = (byte)(pPixel[0] * 0.114f + pPixel[1] * 0.587f + pPixel[2] * 0.299f);
                        else			//平均值法
                            cc = (byte)((pPixel[0] + pPixel[1] + pPixel[2]) / 3f);
                        
                        pPixel[0] = cc;
                        pPixel[1] = cc;
                        pPixel[2] = cc;
                        pPixel += 3;
                    }
                    // Each row is padded to Stride bytes, so this skips the padding after w
                    // pixels. For example, w = 5 gives 15 data bytes, and a stride of 16 skips 1.
                    pPixel += srcData.Stride - w * 3;
                }

                bmp.UnlockBits(srcData);
                // Returns the same Bitmap object it was given, now grey, rather than a copy.
                return bmp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Presence updates run synchronously on the application Dispatcher because they edit
        /// UserBar controls. With no current Application, the update is dropped.
        /// </summary>
        void kchatConnection_OnPresence(object sender, agsXMPP.protocol.client.Presence pres)
        {
            if (Application.Current != null)
            {
                Dispatcher dis = Application.Current.Dispatcher;

                dis.Invoke(new Action(() =>
                {
                        BrarozaCommon.Util.Log("pres.Type: " + pres.Type + "pres.From: " + pres.From);
                            
                    // A subscription request: the sender's nickname is looked up, and the sender
                    // is added to the list of people asking to add this user.
                    if (pres.Type == agsXMPP.protocol.client.PresenceType.subscribe)
                    {
                        friendPanel.SearchNiNameByJid(pres.From);
                        BrarozaCommon.Util.Log("将jid为: " + pres.From + "加到请求加我的列表中");
                        friendPanel.AddRosterTo_ReqMeList(pres.From);
                    }
                    else if (pres.Type == agsXMPP.protocol.client.PresenceType.available)
                    {
                        UserBar userBar = friendPanel.GetFromFriend(pres.From);//这个id可以为空
                        if (userBar != null)
                        {
                            BrarozaCommon.Util.Log("UserBar:" + userBar.UserInfo.NickName);
                            userBar.Notes.Text = userBar.UserInfo.Note;
                            // An empty note hides the signature tooltip, and otherwise the note is
                            // copied into it. A null Note takes the else branch.
                            if (userBar.UserInfo.Note == "")
                            {
                                userBar.toolp.Visibility = Visibility.Hidden;
                            }
                            else
                            {

                                userBar.qianmin.Text = userBar.UserInfo.Note;
                                userBar.toolp.Visibility = Visibility.Visible;
                            }
                            // A stored base64 avatar is decoded and shown in colour. Without one,
                            // the bundled online icon is used.
                            if (userBar.UserInfo.Pictu != "" && userBar.UserInfo.Pictu != null)
                            {
                                userBar.ima.Source = myPanel.ChangeBitmapToImageSource(myPanel.GetImageFromBase64(userBar.UserInfo.Pictu));
                            }
                            else
                            {
                                System.Uri s = new System.Uri("pack://application:,,,/KChat;component/Image/online.png", UriKind.RelativeOrAbsolute);

                                userBar.ima.Source = new BitmapImage(s);
                            }

                            // Online is stored as the string "0" in both the button Tag and
                            // IsOnline, and offline as "1". chatPanel is told so it can update the
                            // user's logo.
                            userBar.ButtonName.Tag = "0";
                            userBar.UserInfo.IsOnline = "0";
                            chatPanel.ChangeUserLogoStatu(userBar.UserInfo);
                        }
                    }
                    else if(pres.Type == agsXMPP.protocol.client.PresenceType.unavailable)
                    {
                        UserBar userBar = friendPanel.GetFromFriend(pres.From);//这个id可以为空
                        if (userBar != null)
                        {
                            userBar.Notes.Text = userBar.UserInfo.Note;
                            if (userBar.UserInfo.Note == "")
                            {
                                userBar.toolp.Visibility = Visibility.Hidden;
                            }
                            else
                            {
                                
                                userBar.qianmin.Text = userBar.UserInfo.Note;
                                userBar.toolp.Visibility = Visibility.Visible;
                            }
                            BrarozaCommon.Util.Log("UserBar:" + userBar.UserInfo.NickName);
                            if (userBar.UserInfo.Pictu != "" && userBar.UserInfo.Pictu != null)
                            {

                                System.Drawing.Bitmap bit = myPanel.GetImageFromBase64(userBar.UserInfo.Pictu);
                                // Offline avatars are greyed with ToGray mode 1, the plain
                                // average, which alters the decoded bitmap in place.
                                userBar.ima.Source = myPanel.ChangeBitmapToImageSource(ToGray(bit, 1));
                            }
                            else
                            {
                                System.Uri s = new System.Uri("pack://application:,,,/KChat;component/Image/offline.png", UriKind.RelativeOrAbsolute);

                                userBar.ima.Source = new BitmapImage(s);
                            }
                            userBar.ButtonName.Tag = "1";
                            userBar.UserInfo.IsOnline = "1";
                            chatPanel.ChangeUserLogoStatu(userBar.UserInfo);
                        }
                    }
                    // For both online and offline changes, SearchBy runs after the bar update,
                    // even when no UserBar was found.
                    if(pres.Type ==(agsXMPP.protocol.client.PresenceType.available)||
                        pres.Type == (agsXMPP.protocol.client.PresenceType.unavailable)
                        )
                    {
                        friendPanel.SearchBy(pres.From);
                    }
                }));
            }
        }

        #region 实现UCMainWnd的接口
        /// <summary>
        /// Closes the chat connection and logs out of the microblog manager, each only if it
        /// exists. Returns true in every case.
        /// </summary>
        public bool Logout(string username)
        {
            if (kchatConnection != null)
            {
                kchatConnection.Close();
                kchatConnection.IsLogIn = false;
            }

            if (kBlogManager != null)
            {
                kBlogManager.Logout();
            }
            return true;
        }

        /// <summary>
        /// Uses fixed guest credentials. It reports true even when Login returns false, for example
        /// when no server address was read.
        /// </summary>
        public bool LoginAsGuest()
        {
            Login("guest", "GUEST_PASSWORD");
            return true;
        }

        /// <summary>
        /// Returns true when a login was started, and false when already logged in. A user named
        /// "guest", or no user, gets the guest account, anyone else the host-supplied password.
        /// </summary>
        public bool RequestLoginIfNotLogged()
        {

            //如果还没有登录，则请求插件管理器提供帐号密码，登录
            if (!kchatConnection.IsLogIn)
            {
                // The user name comes from the host plugin API, and a null name is treated the
                // same as guest.
                string username = plc.API.GetUsername();
                if (username == null || username.Equals("guest"))
                {
                    LoginAsGuest();
                }
                else
                {
                    string pwd = Plugin.GetPwd();
                    Login(username, pwd);
                }
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Returns true once a login attempt has started, not when it succeeds. Success arrives
        /// later through OnLogin and rejection through OnAuthError. Returns false when the
        /// connection or the endpoint is missing.
        /// </summary>
        public bool Login(string username, string password)
        {
            if (kchatConnection != null)
            {
                if (ipendpoint == null)
                {
                    BrarozaCommon.Util.Log("未得到聊天服务器地址");
                    return false;
                }
                BrarozaCommon.Util.Log("登录openfire 服务器:" + ipendpoint + " username=" + username);
                loginUsername = username;
                // Only the configured address and port are used here, because realip was already
                // given to the connection when it was constructed.
                kchatConnection.LogIn(ipendpoint.Address.ToString(), ipendpoint.Port, username, password);
                if (kBlogManager != null)
                {
                    // The same credentials go to the microblog manager. It exists only if
                    // GetIssueServer succeeded, and the constructor runs that before the first
                    // login.
                    kBlogManager.SetUsernameAndPwd(username, password);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the url attribute of config/issueserver and builds kBlogManager with issuePanel.
        /// If the file, node or attribute is missing, kBlogManager stays null and false is
        /// returned.
        /// </summary>
        bool GetIssueServer()
        {
            string configfilename = CONFIG_FILE;

            if (!File.Exists(configfilename))
            {
                BrarozaCommon.Util.Log("不存在微博服务器地址的配置文件:" + configfilename);
                return false;
            }

            try
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(configfilename);

                XmlNode xmlnode = xd.SelectSingleNode("config/issueserver"); //hostname使用xpath 来指向对应的位置

                // If config/issueserver is absent, SelectSingleNode gives null. The resulting
                // exception is caught below, and the method returns false.
                if (xmlnode.Attributes["url"] == null)
                {
                    BrarozaCommon.Util.Log("微博服务器地址的配置文件中，不存在url:" + xmlnode.OuterXml);
                    return false;
                }
                string  url = xmlnode.Attributes["url"].Value;


                kBlogManager = new KBlogManager(url, issuePanel);

            }
            catch (Exception e)
            {
                BrarozaCommon.Util.Log("exception:" + e.Message);
                BrarozaCommon.Util.Log(e.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends an IQ get with an empty jabber:iq:roster query from the connection's own JID.
        /// Nothing here waits for the reply.
        /// </summary>
        public void AskForVcards(agsXMPP.XmppClientConnection con)
        {
            MyIQ iqResponse = new MyIQ();
            iqResponse.From = con.MyJID;
            iqResponse.Type = agsXMPP.protocol.client.IqType.get;
            agsXMPP.Xml.Dom.Element vcard = new agsXMPP.Xml.Dom.Element("query");
            vcard.Namespace = "jabber:iq:roster";
            iqResponse.AddChild(vcard);
            con.Send(iqResponse);
        }

        /// <summary>
        /// Reads config/server: ip must parse as an IP address and port as an int, while realip is
        /// optional. ipendpoint is set only when every check passes.
        /// </summary>
        bool GetServerAddress()
        {
            string configfilename = CONFIG_FILE;

            if (!File.Exists(configfilename))
            {
                BrarozaCommon.Util.Log("不存在聊天服务器地址的配置文件:" + configfilename);
                return false;
            }

            try
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(configfilename);

                XmlNode xmlnode = xd.SelectSingleNode("config/server"); //hostname使用xpath 来指向对应的位置

                if (xmlnode.Attributes["ip"] == null)
                {
                    BrarozaCommon.Util.Log("聊天服务器地址的配置文件中，不存在IP地址:" + xmlnode.OuterXml);
                    return false;
                }
                IPAddress ipaddress;
                if (!IPAddress.TryParse(xmlnode.Attributes["ip"].Value, out ipaddress))
                {
                    BrarozaCommon.Util.Log("聊天服务器地址的配置文件中，IP地址格式错误:" + xmlnode.OuterXml);
                    return false;
                }
                // realip is stored before the port is checked, so it can be set even when the
                // method then returns false.
                if (xmlnode.Attributes["realip"] != null)
                {
                    realip = xmlnode.Attributes["realip"].Value;
                }
                if (xmlnode.Attributes["port"] == null)
                {
                    BrarozaCommon.Util.Log("聊天服务器地址的配置文件中，不存在端口地址:" + xmlnode.OuterXml);
                    return false;
                }
                int port;
                // int.TryParse accepts any integer, but a value outside 0 to 65535 makes the
                // IPEndPoint constructor throw. The catch below turns that into false.
                if (!int.TryParse(xmlnode.Attributes["port"].Value, out port))
                {
                    BrarozaCommon.Util.Log("聊天服务器地址的配置文件中，端口格式错误:" + xmlnode.OuterXml);
                    return false;
                }

                ipendpoint = new IPEndPoint(ipaddress, port);
                return true;
            }
            catch (Exception e)
            {
                BrarozaCommon.Util.Log("exception:" + e.Message);
                BrarozaCommon.Util.Log(e.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// A rejected login marks the connection logged out at once. Then, on the Dispatcher, it
        /// empties the friend, chat and my panels and shows the offline label and icon.
        /// </summary>
        void kchatConnection_OnAuthError(object sender, agsXMPP.Xml.Dom.Element e)
        {
            kchatConnection.IsLogIn = false;

            if (Application.Current != null)
            {
                Dispatcher dis = Application.Current.Dispatcher;

                dis.Invoke(new Action(() =>
                {
                    friendPanel.Clear();
                    chatPanel.Clear();
                    myPanel.Clear();
                    this.Light.Content = "离线";
                    System.Uri s = new System.Uri("pack://application:,,,/KChat;component/Image/离线.png", UriKind.RelativeOrAbsolute);
                    this.light.Source = new BitmapImage(s);
                   
                }));
            }
        }

        /// <summary>
        /// Errors are ignored here, so IsLogIn and the UI stay as they were.
        /// </summary>
        void kchatConnection_OnError(object sender, Exception ex)
        {

        }

        /// <summary>
        /// The null checks let this run even before the panels exist. OnLogin calls it after a
        /// successful login.
        /// </summary>
        private void Clear()
        {
            if (chatPanel != null)
            {
                chatPanel.Clear();
            }
            if (friendPanel != null)
            {
                friendPanel.Clear();
            }
        }

        /// <summary>
        /// Runs on the thread that raised the event. Dispatcher.Invoke waits, so the status update
        /// and panel clearing finish before IsLogIn is set and the queue is drained.
        /// </summary>
        void kchatConnection_OnLogin(object sender)
        {
            BrarozaCommon.Util.Log("登录聊天服务器成功");
            if (Application.Current != null)
            {
                Dispatcher dis = Application.Current.Dispatcher;

                dis.Invoke(new Action(() =>
                {
                    System.Uri s = new System.Uri("pack://application:,,,/KChat;component/Image/在线.png", UriKind.RelativeOrAbsolute);
                    this.light.Source = new BitmapImage(s);
                    this.Light.Content = "在线";
                    Clear();
                    // All three buttons enabled means none of these tabs is active (the me tab may
                    // be), so the view switches to recent chats.
                    if (btnLatest.IsEnabled && this.btnFriend.IsEnabled && this.btnIssue.IsEnabled)
                    {
                        btnLatest_Click(null, null);
                    }
                    
                }));
            }
            
            // IsLogIn is set and que drained while ob is held. Entries queued under ob therefore
            // run here in first-in order, on this thread rather than on the Dispatcher.
            lock (ob)
            {
                this.kchatConnection.IsLogIn = true;
                bool bo = true;
                while (bo)
                {
                    if (this.que.Count != 0)
                    {
                        // Each entry must hold a MethodDelegate at index 0 and a Jid at index 1.
                        object[] obj = this.que.Dequeue();
                        
                        MethodDelegate method = obj[0] as MethodDelegate;
                        agsXMPP.Jid jid = obj[1] as agsXMPP.Jid;
                        method(jid);
                    }
                    else
                    {
                        bo = false;
                    }
                }
            }
        }

        /// <summary>
        /// Finds or creates the UserInfo for jid and opens a private chat. The userInfo field keeps
        /// it, and Capture later hands it to the input panel as the capture's recipient.
        /// </summary>
        public void PrivateChatTo(agsXMPP.Jid jid)
        {
            if (chatPanel != null)
            {
                userInfo = UserManager.GetUserInfo(jid);
                if (userInfo == null)
                {
                    userInfo = UserManager.CreateNewUserInfo(jid);
                }
                chatPanel.PrivateChatTo(userInfo);
            }
        }


        /// <summary>
        /// Opens the recent-chats view and sets the unread badge to getMessListCount minus the
        /// getListMe count. For example, 7 and 4 show "3". Zero or less hides the badge.
        /// </summary>
        public void btnLatest_Click(object sender, RoutedEventArgs e)
        {
            // IsEnabled doubles as "not the current tab". Clicking the active tab, or calling this
            // while it is active, does nothing.
            if (btnLatest.IsEnabled)
            {
                btnLatest.IsEnabled = false;
                btnFriend.IsEnabled = true;
                btnIssue.IsEnabled = true;
                btnMe.IsEnabled = true;

                this.contentGrid.Children.Clear();
                this.contentGrid.Children.Add(chatPanel);
                chatPanel.GetGrid(contentGrid);


                listMe = chatPanel.getListMe();
                allList = chatPanel.getMessList();
                messListCount = chatPanel.getMessListCount();

                int num;
                num = messListCount - listMe.Count;
                BrarozaCommon.Util.Log("kchat:btnLatest_Click:最新显示："+num);
                if (num > 0)
                {
                    ellipse.Visibility = Visibility.Visible;
                    mess.Visibility = Visibility.Visible;
                    mess.Content = string.Format("{0}",  num.ToString());
                }
                else
                {
                    ellipse.Visibility = Visibility.Hidden;
                    mess.Visibility = Visibility.Hidden;
                    mess.Content = "";
                }
                
            }
        }

        /// <summary>
        /// Guests and unnamed users get a message and are sent to the host login window, so the
        /// friend tab opens only for a named user.
        /// </summary>
        public void btnFriend_Click(object sender, RoutedEventArgs e)
        {
            string username = plc.API.GetUsername();
            if (username == null || username == "guest" )
            {
                MessageBox.Show("请登录后进行操作");
                plc.API.QuitAndShowLoginWindow();
                return;
            }
            if (btnFriend.IsEnabled)
            {
                btnFriend.IsEnabled = false;
                btnLatest.IsEnabled = true;
                btnIssue.IsEnabled = true;
                btnMe.IsEnabled = true;

                this.contentGrid.Children.Clear();
                this.contentGrid.Children.Add(friendPanel);
                chatPanel.GetGrid(contentGrid);
            }
        }

        /// <summary>
        /// Unlike the friend and me tabs, this tab has no guest check. It asks for the public feed
        /// whenever kBlogManager exists.
        /// </summary>
        private void btnIssue_Click(object sender, RoutedEventArgs e)
        {
            if (btnIssue.IsEnabled)
            {
                btnIssue.IsEnabled = false;
                btnLatest.IsEnabled = true;
                btnFriend.IsEnabled = true;
                btnMe.IsEnabled = true;
                this.contentGrid.Children.Clear();
                this.contentGrid.Children.Add(issuePanel);
                if (kBlogManager != null)
                {
                    kBlogManager.RequestPublic();
                }
            }
        }

        #region 屏幕截取图片
        /// <summary>
        /// Registers the capture hotkey when the control loads, and PluginUC_Unloaded removes it.
        /// </summary>
        private void PluginUC_Loaded(object sender, RoutedEventArgs e)
        {
            BrarozaCommon.Util.Log("赢聊插件已加载");
            Register();

        }

        public void Register()
        {
            // Alt+Shift+Z raises key_OnHotKey, which calls Capture.
            hotKeys = new HotKeys(this, HotKeys.KeyFlags.MOD_ALT |
                HotKeys.KeyFlags.MOD_SHIFT, System.Windows.Forms.Keys.Z);
            hotKeys.OnHotKey += new HotKeys.OnHotkeyEventHandler(key_OnHotKey);
        }

        public void key_OnHotKey()
        {
            Capture();
        }

        /// <summary>
        /// canCapture is false while the capture dialog is open. A second hotkey press then does
        /// nothing. It is reset on both dialog outcomes.
        /// </summary>
        public void Capture()
        {
            //防止截图卡住
            if (!canCapture)
            {
                return;
            }
            BrarozaCommon.Util.Log("执行截图操作");
            CaptureImageTool.captureImageTool CiTool = new CaptureImageTool.captureImageTool();
            CiTool.ColorTable = new KChat.KBlog.ProfessionalCaptureImageToolColorTable();
            // Cleared just before the modal ShowDialog and restored on both results, so a hotkey
            // press during capture returns at the check above.
            canCapture = false;
            if (CiTool.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Reset before the null-image check, so an empty result still allows the next
                // capture.
                canCapture = true;
                System.Drawing.Imaging.ImageFormat Format = System.Drawing.Imaging.ImageFormat.Jpeg;
                System.Drawing.Image img = CiTool.Image;
                if (img == null)
                {
                    return;
                }
                
                //判断是否有此文件夹，没有则创建。
                string appdata = global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData);

                // Captures are kept in a fixed subfolder of the local application data folder,
                // which is created on first use.
                var localpicturepath = appdata + "\\Ghspicture\\";
                if (!Directory.Exists(localpicturepath))
                {
                      Directory.CreateDirectory(localpicturepath);
                }



                // The file name is the current time to the second. Two captures in the same second
                // share one path, and the later save replaces the earlier file.
                string timename = localpicturepath + System.DateTime.Now.ToString("MMddHHmmss") + ".jpg";
                // The image goes to the clipboard before it is written to disk as JPEG.
                System.Windows.Forms.Clipboard.SetImage(img);
                //将图片保存到临时文件中
                img.Save(timename, Format);


                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                System.Uri uri = new Uri(timename, System.UriKind.RelativeOrAbsolute);
                BitmapImage newimage = new BitmapImage(uri);
                // Only the size of the returned Image is used, fitting the capture into 300 by 200
                // as GetImageHight decides.
                System.Windows.Controls.Image miIm = GetImageHight(newimage);
                    image.Width = miIm.Width;
                    image.Height = miIm.Height;

                image.Source = newimage;
                image.Stretch = System.Windows.Media.Stretch.Fill;
                // This InlineUIContainer constructor inserts the image into the input box at the
                // selection start. The object itself is not kept.
                new System.Windows.Documents.InlineUIContainer(image, chatPanel.inputPanel1.tbContent.Selection.Start);

               // The input panel gets the saved file and its folder, plus the user from the last
               // PrivateChatTo call, which is null if none has happened.
               chatPanel.inputPanel1.SetCaptureFile(timename, localpicturepath);
               chatPanel.inputPanel1.SetCaptureUser(userInfo);
                 
            }
            else
            {
                canCapture = true;
            }
        }

        /// <summary>
        /// Picks a display size within 300 by 200. If both sides are under the limits, the native
        /// size is kept. If both are over, the result is exactly 300 by 200, so the aspect ratio is
        /// lost. Otherwise width is capped at 300 and height at 200 separately: 400 by 100 gives
        /// 300 by 100, and 250 by 250 gives 250 by 200.
        /// </summary>
        public System.Windows.Controls.Image GetImageHight(BitmapImage bitmap)
        {
            System.Windows.Controls.Image image1 = new System.Windows.Controls.Image();

            // A side exactly at 200 or 300 fails both of the first two tests and falls through to
            // the per-side caps. For example, 300 by 200 stays 300 by 200.
            if (bitmap.Height < 200 && bitmap.Width < 300 )
            {
                image1.Width = bitmap.Width;
                image1.Height = bitmap.Height;
            }
            else if (bitmap.Height > 200 && bitmap.Width > 300)
            {
                image1.Width = 300;
                image1.Height = 200;
            }
            else if (bitmap.Width / bitmap.Height > 1.5)
            {
                if (bitmap.Width > 300)
                {
                    image1.Width = 300;
                }else
                {
                    image1.Width = bitmap.Width;
                }
                if (bitmap.Height > 200)
                {
                    image1.Height = 200;
                }else
                {
                    image1.Height =bitmap.Height;
                }
            }
            else
            {
                
                if (bitmap.Width > 300)
                {
                    image1.Width = 300;
                }else
                {
                    image1.Width = bitmap.Width;
                }
                if (bitmap.Height > 200)
                {
                    image1.Height = 200;
                }else
                {
                    image1.Height = bitmap.Height;
                }
            }
            return image1;
        }


        /// <summary>
        /// Uses the same sizing rules as GetImageHight, but for a GDI+ bitmap. Here Width and
        /// Height are ints, so the ratio uses integer division (450 / 300 gives 1), which still
        /// leads to the same per-side caps.
        /// </summary>
        public System.Windows.Controls.Image GetCImage(System.Drawing.Bitmap bitmap)
        {
            System.Windows.Controls.Image image1 = new System.Windows.Controls.Image();

            if (bitmap.Height < 200 && bitmap.Width < 300 )
            {
                image1.Width = bitmap.Width;
                image1.Height = bitmap.Height;
            }
            else if (bitmap.Height > 200 && bitmap.Width > 300)
            {
                image1.Width = 300;
                image1.Height = 200;
            }
            else if (bitmap.Width / bitmap.Height > 1.5)
            {
                if (bitmap.Width > 300)
                {
                    image1.Width = 300;
                }else
                {
                    image1.Width = bitmap.Width;
                }
                if (bitmap.Height > 200)
                {
                    image1.Height = 200;
                }else
                {
                    image1.Height =bitmap.Height;
                }
            }
            else
            {
                
                if (bitmap.Width > 300)
                {
                    image1.Width = 300;
                }else
                {
                    image1.Width = bitmap.Width;
                }
                if (bitmap.Height > 200)
                {
                    image1.Height = 200;
                }else
                {
                    image1.Height = bitmap.Height;
                }
            }
            return image1;
        }
       
        #endregion



        /// <summary>
        /// Loads the image file, re-encodes it as JPEG in memory and returns the bytes as base64.
        /// Any failure, such as a missing file, returns null.
        /// </summary>
        protected string ImgToBase64String(string Imagefilename)
        {
            try
            {
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(Imagefilename);

                MemoryStream ms = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                bmp.Dispose();
                byte[] arr = new byte[ms.Length];
                ms.Position = 0;
                ms.Read(arr, 0, (int)ms.Length);
                ms.Close();
                return Convert.ToBase64String(arr);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Reverses ImgToBase64String, and invalid base64 throws FormatException. The stream stays
        /// open because a GDI+ Bitmap built from a stream needs it for the bitmap's lifetime. Each
        /// call also writes a JPEG copy to the same temp-folder file, replacing the previous one.
        /// </summary>
        public System.Drawing.Bitmap GetImageFromBase64(string base64string)
        {
            byte[] bt = Convert.FromBase64String(base64string);
            MemoryStream ms = new MemoryStream(bt);
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(ms);
            bmp.Save(Path.Combine(Path.GetTempPath(), "转换后.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
            return bmp;
        }

        private void PluginUC_Unloaded(object sender, RoutedEventArgs e)
        {
            // hotKeys is created only in Register, so this relies on Loaded having run first.
            hotKeys.Unregister();
        }

        private void PluginUC_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {

        }

        /// <summary>
        /// Clicking the unread badge opens recent chats and then calls chatPanel.messCount. If
        /// recent chats is already active, only messCount runs.
        /// </summary>
        private void mess_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            btnLatest_Click(null, null);
            chatPanel.messCount();

        }

        /// <summary>
        /// Uses the same guest guard as btnFriend_Click, then shows myPanel.
        /// </summary>
        private void btnMe_Click(object sender, RoutedEventArgs e)
        {
            string username = plc.API.GetUsername();
            if (username == null || username == "guest")
            {
                MessageBox.Show("请登录后进行操作");
                plc.API.QuitAndShowLoginWindow();
                return;
            }
            if (btnMe.IsEnabled)
            {
                btnMe.IsEnabled = false;
                btnIssue.IsEnabled = true;
                btnLatest.IsEnabled = true;
                btnFriend.IsEnabled = true;
                this.contentGrid.Children.Clear();
                this.contentGrid.Children.Add(myPanel);
                chatPanel.GetGrid(contentGrid);
            }
        }
    }
}
