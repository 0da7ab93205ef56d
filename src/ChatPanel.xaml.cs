/*
 * Runs the chat view: a column of user logos, one conversation area and the unread badge on the
 * main window. Incoming messages enter through OnMessage on the UI dispatcher. Each is written to
 * a per-day .dat history file, drawn at once when it comes from currentChatTarget, and counted on
 * the badge when it comes from anyone else or arrives while kChat.FriendPanel is in grid. Outgoing
 * text arrives through Say from the input panel, is sent over kChat's connection, drawn on the own
 * side and written the same way. PrivateChatTo switches the target, replays recent history from
 * those files and lowers the badge, and addPanel builds every bubble from '&'-separated text,
 * emoticon and picture pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.vcard;
using agsXMPP.protocol.x;
using agsXMPP.Xml.Dom;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Jid = agsXMPP.Jid;
using Image = System.Windows.Controls.Image;
using FontFamily = System.Windows.Media.FontFamily;
using plc;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel.Design;
using System.IO.Compression;
using System.Security.Cryptography;
using agsXMPP;
using System.Timers;
using System.Drawing;
using System.Windows.Interop;
using BrarozaCommon;
using System.Drawing.Imaging;
using System.Windows.Media.Effects;
using CaptureImageTool;


namespace KChat
{
    /// <summary>
    /// ChatPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ChatPanel : UserControl,ISay
    {
        /// <summary>
        /// 初始化一个空系统图像文件实例在C:\\Documents and Settings\\<user>\\Local Settings\\Application Data\\
        /// </summary>
        string appdatapath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Main window that owns this panel, set once in the constructor. It supplies the
        /// connection, the badge controls ellipse and mess, FriendPanel, GetCImage and ToGray.
        /// </summary>
        private KChatMainWnd kChat;
         /// <summary>
         /// Count shown on the unread badge. OnMessage adds one for most incoming messages.
         /// PrivateChatTo stores its subtraction result without clamping, so the count can fall
         /// below zero.
         /// </summary>
         public int messageListCount;
         /// <summary>
         /// Click counter for the picture double-click test in MasterImage_MouseLeftButtonDown. The
         /// 300 ms timers set it back to 0.
         /// </summary>
         int num;
         private Grid grid;
         private StringBuilder sb = new StringBuilder();
         private StringBuilder b = new StringBuilder();
         List<Message> messageList = new List<Message>();
         /// <summary>
         /// Receives each message that arrives for the open chat while kChat.FriendPanel is in
         /// grid. getListMe hands out the list itself, and nothing here removes entries.
         /// </summary>
         List<Message> ListMe = new List<Message>();
         /// <summary>
         /// Own identity. It is the sender when sent messages are drawn and written, and own header
         /// lines in history are matched against it. searNikName and ShowResult replace it.
         /// </summary>
         UserInfo user;
         /// <summary>
         /// Emoticon folder. It ends with a backslash, so addPanel can append a code and ".png"
         /// directly.
         /// </summary>
         string  faceFolder = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"Plugins\KChat\Face\";
         private StringBuilder sb1 = new StringBuilder();
         /// <summary>
         /// Path of the last picture saved by the four-argument GetImageFromBase64. Each save
         /// overwrites it.
         /// </summary>
         private string FilePath = "";
         private string MessageFilePath;
         /// <summary>
         /// orderS and orderW are opened by InitWriteFile and closed again within the same
         /// WriteMessage call, so no file is held open between records.
         /// </summary>
         private FileStream orderS;
         private StreamWriter orderW;
         /// <summary>
         /// Logos in the left column, in display order. New ones are inserted at index 0, and
         /// AddOneUserLogo never adds a user whose UserInfo Equals one already listed.
         /// </summary>
         private List<UserLogo> userLogoList;

        /// <summary>
        /// Sends, the vCard request and own-JID checks all go through this property. It yields null
        /// when kChat is null.
        /// </summary>
        private KChatConnection connection
        {
            get
            {
                if (kChat != null)
                {
                    return kChat.KchatConnection;
                }
                return null;
            }
        }

        /// <summary>
        /// Empties the logo list, both panels and UserManager, and drops the chat target.
        /// messageListCount and the badge keep their values.
        /// </summary>
        public void Clear()
        {
            userLogoList.Clear();
            leftUserPanel.Children.Clear();
            chatContentStackPanel.Children.Clear();
            UserManager.Clear();
            currentChatTarget = null;
        }

        /// <summary>
        /// Sends a vCard get with no target. Until the reply is read in ShowResult, user, the own
        /// identity used when drawing sent messages and history, is built from jid.
        /// </summary>
        public void searNikName(Jid jid)
        {
            // The existing object is kept when the Jid is the same, so a nickname already read
            // from an earlier vCard reply survives.
            if (user == null || user.Jid != jid) user = new UserInfo(jid);
            VcardIq vcrd = new VcardIq(IqType.get);
            // In XMPP, a vCard get with no 'to' address asks the server for the sender's own
            // vCard. The reply reaches ShowResult through the IqGrabber callback.
            connection.IqGrabber.SendIq(vcrd, new IqCB(ShowResult), null);
        }

        /// <summary>
        /// Reads the own nickname out of the reply's raw inner XML with string searches, then
        /// rebuilds user from the reply's To address. When there is no &lt;NICKNAME&gt; tag, the
        /// nickname stays a fixed placeholder text.
        /// </summary>
        private void ShowResult(object sender, IQ iq, object data) {
        
            string xml = iq.InnerXml;
            BrarozaCommon.Util.Log("双击头像聊天时获取本人信息： "+xml);
                try
                {
                    string name = "";
                    string nickname = "未知昵称";
                    if (xml.LastIndexOf("</NICKNAME>") != -1)
                    {
                        // name is everything before the last </NICKNAME>. Example: xml
                        // "<vCard><NICKNAME>abc</NICKNAME></vCard>" gives name
                        // "<vCard><NICKNAME>abc".
                        name = xml.Remove(xml.LastIndexOf("</NICKNAME>"));
                    }
                    if (xml.LastIndexOf("<NICKNAME>") != -1)
                    {
                        // Takes name from the last <NICKNAME> onward and removes the 10 tag
                        // characters. In the example the tag starts at index 7, leaving "abc". If
                        // only the opening tag exists, name is empty, so Substring throws and the
                        // catch logs it with user unchanged.
                        nickname = name.Substring(xml.LastIndexOf("<NICKNAME>"), name.Length - xml.LastIndexOf("<NICKNAME>")).Remove(0, 10);
                    }
                    user = new UserInfo(iq.To);
                    user.NickName =nickname;
                }
                catch (Exception e)
                {
                    BrarozaCommon.Util.Log("双击头像聊天时获取本人信息时报错: "+e.ToString()+ ": "+xml);
                }
        }

        /// <summary>
        /// 聊天界面
        /// </summary>
        /// <param name="aKChat"></param>
        public ChatPanel(KChatMainWnd aKChat)
        {
            // InitializeComponent creates the named controls, so it must run before inputPanel1 is
            // used. After this, the input panel calls Say on this panel.
            InitializeComponent();
            this.inputPanel1.SayInterface = this;
            kChat = aKChat;
            userLogoList = new List<UserLogo>();
            this.currentChatTarget = null;
        }
        /// <summary>
        /// True when the viewer's content is taller than its visible area. The enter handlers copy
        /// this into Tag as 1 or 0, and the leave handlers set 0. scrollViewer1 follows the same
        /// rule below.
        /// </summary>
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
        private bool NeedShowScrollBar1()
        {
            if (scrollViewer1.ExtentHeight > scrollViewer1.ViewportHeight)
            {
                return true;
            }
            return false;
        }

        private void scrollViewer1_MouseEnter(object sender, MouseEventArgs e)
        {
            if (NeedShowScrollBar1())
            {
                scrollViewer1.Tag = 1;
            }
            else
            {
                scrollViewer1.Tag = 0;
            }
        }

        private void scrollViewer1_MouseLeave(object sender, MouseEventArgs e)
        {
            scrollViewer1.Tag = 0;
        }

        /// <summary>
        /// Stores the grid that OnMessage checks for kChat.FriendPanel. OnMessage dereferences it
        /// for messages from the current target, so it must be set before such a message arrives.
        /// </summary>
        public void GetGrid(Grid d)
        {
            this.grid = d;
        }
       

        /// <summary>
        /// 获取list列表实例
        /// </summary>
        /// <returns></returns>
        public List<Message> getMessList()
        {
            return messageList;
        }
        /// <summary>
        /// 获取list个数
        /// </summary>
        /// <returns></returns>
        public int getMessListCount()
        {
            BrarozaCommon.Util.Log(" return messageListCount:"+messageListCount);
            return messageListCount;
        }
        public List<Message> getListMe()
        {
            BrarozaCommon.Util.Log(" return ListMe:" + ListMe.Count);
            return ListMe;
        }
      

        /// <summary>
        /// Entry point for incoming chat messages. The work runs synchronously on the application's
        /// UI dispatcher, so the calling thread waits for it. With no current Application, the
        /// message is neither drawn, written nor counted.
        /// </summary>
        public void OnMessage(Message msg)
        {
            if (System.Windows.Application.Current != null)
            {
                Dispatcher disp = System.Windows.Application.Current.Dispatcher;
                disp.Invoke(new Action(() =>
                {
            
               BrarozaCommon.Util.Log("接收到消息:来自"+msg.From);
                if (this.currentChatTarget != null)//当前聊天对象不为空
                
                { BrarozaCommon.Util.Log("当前聊天对象 currentChatTarget为:" + this.currentChatTarget.UserInfo.Jid);
                   
                    // Bare JIDs are compared, so a message from any resource of the target matches
                    // the open chat.
                    if (msg.From.Bare.Equals(this.currentChatTarget.UserInfo.Jid.Bare))
                    {
                        // A message for the open chat counts as unread only while
                        // kChat.FriendPanel is in grid. Otherwise it is drawn but not counted.
                        if (grid.Children.Contains(kChat.FriendPanel))
                        {
                            // ListMe and messageListCount feed the unread badge. PrivateChatTo
                            // later subtracts the per-user local offline count from
                            // messageListCount.
                            ListMe.Add(msg);
                            BrarozaCommon.Util.Log("ListMe:" + ListMe.Count);

                            messageListCount++;
                            BrarozaCommon.Util.Log("messageListCount:" + messageListCount);
                            // After the increment, this is false only when the count was negative
                            // before, which PrivateChatTo can leave behind. The badge is then
                            // hidden.
                            if (messageListCount > 0)
                            {
                                visible();
                                kChat.mess.Content = string.Format("{0}", messageListCount.ToString());
                            }
                            else
                            {
                                hidden();
                                kChat.mess.Content = "";
                            }
                        }
                        BrarozaCommon.Util.Log("将受到的消息写在本地:" + msg.Body);
                        // Type 2 files the message under Content\<msg.To user>\<target
                        // user>\Message\<today>\<target user>.dat, with the target's Jid in the
                        // header line.
                        WriteMessage(msg.Body, 2, this.currentChatTarget.UserInfo.Jid, msg.To, UserInfo.GetTimeStamp(msg));
                        BrarozaCommon.Util.Log("将收到的消息显示:" + msg.Body);
                       // The message is drawn as a peer message unless the target's Jid equals
                       // connection.MyJID.
                       ShowMessageToScreen(currentChatTarget.UserInfo, msg.Body, false,UserInfo.GetTimeStamp(msg));
                        //用户列表中添加该用户
                       BrarozaCommon.Util.Log("准备添加消息:" + msg.Body);
                        this.currentChatTarget.UserInfo.AddMessage(msg.From, msg.Body,UserInfo.GetTimeStamp(msg));
                        // With bActive false, an already listed logo is returned unchanged, and a
                        // new one is added at the front without changing the selection.
                        AddOneUserLogo(this.currentChatTarget.UserInfo, false);
                        return;
                    }
                    else
                    {
                        messageListCount++;
                        BrarozaCommon.Util.Log("messageListCount:" + messageListCount);
                        if (messageListCount > 0)
                        {
                            visible();
                            kChat.mess.Content = string.Format("{0}", messageListCount.ToString());
                        }
                        else
                        {
                            hidden();
                            kChat.mess.Content = "";
                        }

                        BrarozaCommon.Util.Log("将受到的消息写在本地:" + msg.Body);
                        // Messages from anyone else are filed under msg.From and not drawn. The
                        // sender's logo is added to, or kept in, the left column.
                        WriteMessage(msg.Body, 2, msg.From, msg.To,UserInfo.GetTimeStamp(msg));
                        //用户列表中添加该用户
                        UserInfo jid =UserManager.AddOfflineMessage(msg);
                        AddOneUserLogo(jid, false);
                        return;


                    }
                }
                //当前聊天对象为空情况
                BrarozaCommon.Util.Log("当前聊天对象为空");
                // With no open chat, the message is handled like one from another sender.
                messageListCount++;
                BrarozaCommon.Util.Log("messageListCount:" + messageListCount);
                if (messageListCount > 0)
                {
                    visible();
                    kChat.mess.Content = string.Format("{0}", messageListCount.ToString());
                }
                else
                {
                    hidden();
                    kChat.mess.Content = "";
                }
                BrarozaCommon.Util.Log("将受到的消息写在本地:" + msg.Body);
                WriteMessage(msg.Body, 2, msg.From, msg.To, UserInfo.GetTimeStamp(msg));
                //用户列表中添加该用户
                UserInfo fromUser = UserManager.AddOfflineMessage(msg);
                AddOneUserLogo(fromUser, false);
               
        }
                ));
            }
        }

        /// <summary>
        /// 右下角可见方法
        /// </summary>
        private void visible() {
            
            // Hidden keeps the badge's layout space, unlike Collapsed.
            this.kChat.ellipse.Visibility=System.Windows.Visibility.Visible;
            this.kChat.mess.Visibility = System.Windows.Visibility.Visible;
        }
        /// <summary>
        /// 右下角不可见方法
        /// </summary>
        private void hidden()
        {
            this.kChat.ellipse.Visibility = System.Windows.Visibility.Hidden;
            this.kChat.mess.Visibility = System.Windows.Visibility.Hidden;
        }

        public int messCount()
        {
            int messageCount = messageList.Count();

            return messageCount;
        }

        /// <summary>
        /// Draws one piece of a history record for getHistoryMess. isSys 1 is the own side
        /// (right-aligned, Direction true) and 2 the peer (left, Direction false). isTitle 1 draws
        /// the header line and 2 passes the body to addPanel. Any other value draws nothing.
        /// </summary>
        public void ShowMessage(string content, int isSys, int isTitle,string name)
        {
            if (isSys == 1)
            {
                string[] nn = content.Split(' ');
                if (isTitle == 1)
                {
                    TextBox tbToName = new TextBox();
                    string str = content.Substring(4, content.Length - 4);
                    DateTime dd = DateTime.Now;
                    // A header written as "<jid>   yyyy-MM-dd HH:mm:ss" splits on single spaces
                    // into the jid, two empty entries from the three-space gap, the date and the
                    // time. So nn[3] is the date and nn[4] the time, and for today's date only the
                    // time is shown.
                    if (dd.ToString("yyyy-MM-dd") == nn[3])
                    {
                        tbToName.Text =  name + "   " + nn[4];
                    }
                    else
                    {
                        tbToName.Text =  name + "   " + nn[3]+" "+nn[4] ;
                    }
                    tbToName.Background = new SolidColorBrush(Colors.Transparent);
                    tbToName.HorizontalAlignment = HorizontalAlignment.Right;
                    tbToName.Margin = new Thickness(16, 0, 0, 0);
                    tbToName.TextWrapping = TextWrapping.Wrap;
                    tbToName.BorderThickness = new Thickness(0);
                    tbToName.IsReadOnly = true;
                    chatContentStackPanel.Children.Add(tbToName);
                }
                else if (isTitle == 2)
                {
                    WrapPanel toRic = new WrapPanel();
                    toRic.Background = new SolidColorBrush(Colors.Transparent);
                    toRic.Orientation = Orientation.Horizontal;
                    toRic.MaxWidth = 200;
                    ReText toReText = new ReText();
                    toReText.Direction = true;
                    toReText.HorizontalAlignment = HorizontalAlignment.Right;
                    addPanel(content, toRic, toReText);
                }
            }
            else if (isSys == 2)
            {
                string[] nn = content.Split(' ');
                if (isTitle == 1)
                {
                    TextBox tbFromName = new TextBox();
                    string str = content.Substring(4, content.Length - 4);
                    DateTime dd = DateTime.Now;
                    if (dd.ToString("yyyy-MM-dd") == nn[3])
                    {
                        tbFromName.Text = name + "   " + nn[4];
                    }
                    else
                    {
                        tbFromName.Text =name + "   " + nn[3] + " " + nn[4];
                    }
                    tbFromName.Background = new SolidColorBrush(Colors.Transparent);
                    tbFromName.HorizontalAlignment = HorizontalAlignment.Left;
                    tbFromName.Margin = new Thickness(16, 0, 0, 0);
                    tbFromName.TextWrapping = TextWrapping.Wrap;
                    tbFromName.BorderThickness = new Thickness(0);
                    tbFromName.IsReadOnly = true;
                    chatContentStackPanel.Children.Add(tbFromName);
                }
                else if (isTitle == 2)
                {
                    WrapPanel fromRic = new WrapPanel();
                    fromRic.Background = new SolidColorBrush(Colors.Transparent);
                    fromRic.Orientation = Orientation.Horizontal;
                    fromRic.MaxWidth = 200;
                    ReText fromReText = new ReText();
                    fromReText.Direction = false;
                    fromReText.HorizontalAlignment = HorizontalAlignment.Left;
                    addPanel(content, fromRic, fromReText);
                }
            }
        }
        /// <summary>
        /// Draws a peer-style message: a header with the nickname and time, then a left-aligned
        /// bubble, then a scroll to the bottom. content needs at least four characters, or the
        /// Substring call throws before anything is drawn.
        /// </summary>
        public void show(UserInfo jid, string content, DateTime dateTime)
        {
            string stime = "";
            // Today's messages show only HH:mm:ss, and older ones carry the full date too.
            // ShowMessageToScreen uses the same rule.
            if (dateTime.Date == DateTime.Now.Date)
            {
                stime = dateTime.ToString("HH:mm:ss");
            }
            else
            {
                stime = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            TextBox tbFromName = new TextBox();
            string str = content.Substring(4, content.Length - 4);
            tbFromName.Text = jid.NickName + "   " + stime + ":";
            tbFromName.Background = new SolidColorBrush(Colors.Transparent);
            tbFromName.HorizontalAlignment = HorizontalAlignment.Left;
            tbFromName.Margin = new Thickness(16, 0, 0, 0);
            tbFromName.TextWrapping = TextWrapping.Wrap;
            tbFromName.BorderThickness = new Thickness(0);
            tbFromName.IsReadOnly = true;
            chatContentStackPanel.Children.Add(tbFromName);
            WrapPanel fromRic = new WrapPanel();
            fromRic.Background = new SolidColorBrush(Colors.Transparent);
            fromRic.Orientation = Orientation.Horizontal;
            fromRic.MaxWidth = 200;
            ReText fromReText = new ReText();
            fromReText.Direction = false;
            fromReText.HorizontalAlignment = HorizontalAlignment.Left;
            addPanel(content, fromRic, fromReText);

            ScrollToBottom();
        }
        /// <summary>
        /// Draws a live message. A null jid draws nothing, and a missing nickname falls back to the
        /// JID's user part.
        /// </summary>
        public void ShowMessageToScreen(UserInfo jid, string content,bool isSys,DateTime dateTime)
        {
            if (jid == null) { return; }
            string stime = "";
            if (dateTime.Date == DateTime.Now.Date)
            {
                stime = dateTime.ToString("HH:mm:ss");
            }
            else
            {
                stime = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            string name = "";
            if (jid.NickName == null)
            {
                name = jid.Jid.User;
            }
            else
            {
                name = jid.NickName;
            }
            // isSys draws only a left-aligned bubble, with no header and no scrolling.
            if (isSys)
            {
                WrapPanel toRic = new WrapPanel();
                toRic.Background = new SolidColorBrush(Colors.Transparent);
                toRic.Orientation = Orientation.Horizontal;
                toRic.MaxWidth = 200;
                ReText toReText = new ReText();
                toReText.Direction = false;
                toReText.HorizontalAlignment = HorizontalAlignment.Left;
                addPanel(content, toRic, toReText);
                return;
            }
            // A jid equal to connection.MyJID goes on the right with Direction true, and
            // everything else on the left. Say passes user here, so own messages take the right
            // side only when user's Jid equals MyJID.
            if (!jid.Jid.Equals(connection.MyJID))
            {
                TextBox tbFromName = new TextBox();
                tbFromName.Text = name + "   " + stime + ":";
                tbFromName.Background = new SolidColorBrush(Colors.Transparent);
                tbFromName.HorizontalAlignment = HorizontalAlignment.Left;
                tbFromName.Margin = new Thickness(16, 0, 0, 0);
                tbFromName.TextWrapping = TextWrapping.Wrap;
                tbFromName.BorderThickness = new Thickness(0);
                tbFromName.IsReadOnly = true;
                chatContentStackPanel.Children.Add(tbFromName);
                WrapPanel fromRic = new WrapPanel();

                fromRic.Background = new SolidColorBrush(Colors.Transparent);
                fromRic.Orientation = Orientation.Horizontal;
                fromRic.MaxWidth = 200;
                ReText fromReText = new ReText();
                fromReText.Direction = false;
                fromReText.HorizontalAlignment = HorizontalAlignment.Left;
                addPanel(content, fromRic, fromReText);

                ScrollToBottom();
            }
            else
            {
                TextBox tbToname = new TextBox();
                tbToname.HorizontalAlignment = HorizontalAlignment.Right;
                tbToname.Text = name  + "   " + stime + ":";
                tbToname.Background = new SolidColorBrush(Colors.Transparent);
                tbToname.TextWrapping = TextWrapping.Wrap;
                tbToname.BorderThickness = new Thickness(0);
                tbToname.IsReadOnly = true;
                chatContentStackPanel.Children.Add(tbToname);
                WrapPanel toRic = new WrapPanel();
                toRic.Background = new SolidColorBrush(Colors.Transparent);
                toRic.Orientation = Orientation.Horizontal;
                toRic.MaxWidth = 200;
                ReText toReText = new ReText();
                toReText.Direction = true;
                toReText.HorizontalAlignment = HorizontalAlignment.Right;
                addPanel(content, toRic, toReText);
                ScrollToBottom();
            }
        }

        /// <summary>
        /// Parses one message body into text, emoticon and inline-image pieces inside ric, then
        /// appends the finished bubble (textB) to the chat. The pieces are separated by '&amp;',
        /// and empty pieces from leading, trailing or doubled separators are skipped. Any exception
        /// is only logged, and the bubble is added with the pieces read before it.
        /// </summary>
        void addPanel(string text, WrapPanel ric, ReText textB)
        {
            BrarozaCommon.Util.Log("解析聊天内容（包括文字信信息，表情，图片）"+text);
            // Example: "hello&#(12)#&<@A..." gives a text piece, an emoticon piece and a picture
            // piece. The start of each piece decides its kind.
            string[] ss = text.Split('&');
            try
            {
                for (int i = 0; i < ss.Length; i++)
                {
                    if (ss[i] == "")
                    {
                        continue;
                    }
                    else
                    {
                        if (ss[i].StartsWith("#("))
                        {
                            // The start and end markers bracket the piece, so every code is
                            // followed by a tag, which the lookahead in reg needs. Example:
                            // "#(12)#" becomes "#(S)##(12)##(E)#". reg matches "#(S)#" and
                            // "#(12)#", and the final "#(E)#" has no tag after it, so it never
                            // matches.
                            string str = "#(S)#" + ss[i] + "#(E)#";

                            Regex reg = new Regex("(#\\([0-9|S|E]+\\)#).*?(?=#\\([0-9|S|E]+\\)#)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                            Regex reg1 = new Regex("(#\\([0-9|S|E]+\\)#)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                            Regex reg2 = new Regex("(?<=(#\\([0-9|S|E]+\\)#)).*", RegexOptions.IgnoreCase | RegexOptions.Singleline);

                            MatchCollection mcl = reg.Matches(str);
                            foreach (Match mat in mcl)
                            {
                                string Tagstr = mat.Value;
                                Match mi = reg1.Match(Tagstr);
                                Match ma2 = reg2.Match(Tagstr);
                                // The start marker is skipped. Only the tag of each match is used,
                                // so any text after a code inside the same piece is not drawn.
                                if (!string.IsNullOrEmpty(mi.Value) && !mi.Value.Contains("#(S)#"))
                                {
                                    // The file name is the code with "#(" and ")#" stripped, plus
                                    // ".png" in the Face folder under the application base. A code
                                    // with no matching file makes BitmapImage fail, and that
                                    // ends the bubble there.
                                    System.Uri uris = new System.Uri(faceFolder + mi.Value.Replace("#(", string.Empty).Replace(")#",
                                                            string.Empty) + ".png");
                                    Image ima = new Image();
                                    var image = new BitmapImage(uris);
                                    ima.Width = image.Width;
                                    ima.Height = image.Height;
                                    ima.Source = image;
                                    ric.Children.Add(ima);
                                    ima.VerticalAlignment = VerticalAlignment.Bottom;
                                }
                            }
                            continue;
                        }
                        else {
                        // "<@A" marks an inline picture whose base64 data follows these three
                        // characters.
                        if (ss[i].StartsWith("<@A"))
                        {
                            Label text11 = new Label();
                            // A 5-pixel transparent label sits before the picture in the wrap
                            // panel.
                            text11.Height = 5;
                            text11.Background = new SolidColorBrush(Colors.Transparent);
                            ric.Children.Add(text11);
                            Image imgchatimage1 = new Image();
                            // Left clicks feed the double-click viewer, and the right-button-up
                            // handler attaches a copy/save menu.
                            imgchatimage1.MouseLeftButtonDown += new MouseButtonEventHandler(MasterImage_MouseLeftButtonDown);
                            imgchatimage1.MouseRightButtonUp += new MouseButtonEventHandler(MasterImage_MouseRightButtonDown);
                            Bitmap bmp=GetImageFromBase64(ss[i].Substring(3));
                            // GetCImage is used only for the display size. It must run before
                            // ChangeBitmapToImageSource, which disposes bmp. An empty payload
                            // gives a null bmp, and bad base64 throws into the catch below.
                            System.Windows.Controls.Image chatImage = kChat.GetCImage(bmp);
                            imgchatimage1.Width = chatImage.Width;
                            imgchatimage1.Height = chatImage.Height;
                            imgchatimage1.Source = ChangeBitmapToImageSource(bmp);
                            imgchatimage1.ToolTip = "双击可查看原图";
                            imgchatimage1.VerticalAlignment = VerticalAlignment.Bottom;
                            ric.Children.Add(imgchatimage1);
                        }
                        else
                        {
                            // Any other piece is shown as read-only white 14-point text.
                            TextBox text1 = new TextBox();
                            text1.Background = new SolidColorBrush(Colors.Transparent);
                            text1.TextWrapping = TextWrapping.Wrap;
                            text1.VerticalAlignment = VerticalAlignment.Bottom;
                            text1.BorderThickness = new Thickness(0);
                            text1.FontFamily = new FontFamily("Microsoft YaHei");
                            text1.FontSize = 14;
                            text1.Foreground = new SolidColorBrush(Colors.White);
                            text1.IsReadOnly = true;
                            text1.Text = ss[i];
                            text1.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 2, 150, 235));
                            text1.BorderThickness = new Thickness(0);
                            ric.Children.Add(text1);
                        }
                    }
                    }
                }
            }
            catch (Exception er)
            {
                BrarozaCommon.Util.Log(er.ToString());
            }
            textB.Child = ric;
            chatContentStackPanel.Children.Add(textB);
        }

        /// <summary>
        /// Opens the chat with userInfo. It asks for the own vCard, then, on the UI dispatcher,
        /// clears the view and loads recent history from disk. It then lowers the unread badge by
        /// the user's local offline count, shows the canned greeting for user "1", and makes the
        /// user's activated logo currentChatTarget.
        /// </summary>
        public void PrivateChatTo(UserInfo userInfo)
        {
            // Runs before the dispatcher call, so user is rebuilt from MyJID, keeping any
            // nickname, before getHistoryMess matches own header lines against it.
            searNikName(connection.MyJID);//自己的备注名 XMPP：在处理iq事件的时候。点击头像与人聊天时得
            if (System.Windows.Application.Current != null)
            {
                Dispatcher disp = System.Windows.Application.Current.Dispatcher;
                disp.Invoke(new Action(() =>
                {
              BrarozaCommon.Util.Log("userInfo="+userInfo.Jid+" offLineMessages个数为:"+userInfo.offLineMessages.Count);
              BrarozaCommon.Util.Log("userInfo=" + userInfo.Jid + " HistoryMsg个数为:" + userInfo.HistoryMsg.Count); 
            // The target is dropped and the chat area emptied before history is drawn. The target
            // is set again at the end from the activated logo.
            this.currentChatTarget = null;
            chatContentStackPanel.Children.Clear();
            string username = API.GetUsername();
            BrarozaCommon.Util.Log("查找历史聊天记录，默认查找当天");
            // History folders are Content\<API.GetUsername()>\<peer user>\Message\<yyyy-MM-dd>\,
            // the layout WriteMessage fills. Today's folder is tried first, then yesterday's. The
            // folder from two days ago is taken without a check; if it is missing, getHistoryMess
            // throws into the catch and no history is shown.
            string From = appdatapath + "\\Content\\" + username + "\\" + userInfo.Jid.User + "\\Message\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
            if (!Directory.Exists(From)) {
                From = appdatapath + "\\Content\\" + username + "\\" + userInfo.Jid.User + "\\Message\\" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(From))
                {
                    From = appdatapath + "\\Content\\" + username + "\\" + userInfo.Jid.User + "\\Message\\" + DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd") + "\\";
                }
            }
            TextBox tbFromName1;//历史文件消息显示
            try
            {
                BrarozaCommon.Util.Log("解析聊天记录");
                // The date label is added only when today's folder was found. Older history is
                // drawn without one.
                if (From.Contains(DateTime.Now.ToString("yyyy-MM-dd")))
                {
                    tbFromName1 = new TextBox();
                    tbFromName1.Text = DateTime.Now.ToString("yyyy-MM-dd");
                    tbFromName1.Background = new SolidColorBrush(Colors.Transparent);
                    tbFromName1.HorizontalAlignment = HorizontalAlignment.Center;
                    tbFromName1.Margin = new Thickness(16, 0, 0, 0);
                    tbFromName1.TextWrapping = TextWrapping.Wrap;
                    tbFromName1.BorderThickness = new Thickness(0);
                    tbFromName1.IsReadOnly = true;
                    chatContentStackPanel.Children.Add(tbFromName1);
                    getHistoryMess(userInfo, From);
                }
                else
                {

                      getHistoryMess(userInfo,From);
                }
            }
            catch(Exception e1)
            {
                BrarozaCommon.Util.Log(e1.ToString());
            }
            // Example: a badge of 5 with 2 local offline messages from this user leaves 3. The
            // user's counter is then zeroed, so reopening the chat subtracts nothing more.
            int unreadCount = messageListCount - userInfo.localOffLineMessagesCount;//随着离线消息数右下角提示数减少
                    if (unreadCount> 0)
                    {
                        visible();
                        kChat.mess.Content = string.Format("{0}",unreadCount.ToString());
                    }
                    else
                    {
                        hidden();
                        kChat.mess.Content = "";
                    }
                    this.messageListCount = unreadCount;
                    BrarozaCommon.Util.Log("messageListCount:" + messageListCount);
                    userInfo.localOffLineMessagesCount = 0;
            string str1 = "您好，欢迎光临！请回复以下数字查看相关内容：\n1 “示例系统”介绍 \n2 “甲公司”介绍 \n3 “乙公司”介绍 \n4 “丙公司”介绍 \n5 “丁公司”介绍 \n 回复其他内容，转人工服务。";
            // count is set back to 0 right after the greeting, so it is 1 on every call and the
            // greeting is drawn each time this chat is opened.
            if (userInfo.Jid.User == "1")
            {
                count++;
                if (count == 1)
                {
                    TextBox tbFromName2 = new TextBox();
                    tbFromName2.Text = userInfo.NickName + "   " + DateTime.Now.ToString("HH:mm:ss");
                    tbFromName2.Background = new SolidColorBrush(Colors.Transparent);
                    tbFromName2.HorizontalAlignment = HorizontalAlignment.Left;
                    tbFromName2.Margin = new Thickness(16, 0, 0, 0);
                    tbFromName2.TextWrapping = TextWrapping.Wrap;
                    tbFromName2.BorderThickness = new Thickness(0);
                    tbFromName2.IsReadOnly = true;
                    chatContentStackPanel.Children.Add(tbFromName2);
                    WrapPanel fromRic = new WrapPanel();
                    fromRic.Background = new SolidColorBrush(Colors.Transparent);
                    fromRic.Orientation = Orientation.Horizontal;
                    fromRic.MaxWidth = 200;
                    ReText fromReText = new ReText();
                    fromReText.Direction = false;
                    fromReText.HorizontalAlignment = HorizontalAlignment.Left;
                    addPanel(str1, fromRic, fromReText);
                    count = 0;
                }
            }
            // An already listed logo is reused. Either way it becomes the selected logo and the
            // new chat target.
            UserLogo userLogo = AddOneUserLogo(userInfo, true);

            if (userLogo != null)
            {
                this.currentChatTarget = userLogo;
            }
            BrarozaCommon.Util.Log("currentChatTarget=" + this.currentChatTarget.UserInfo.Jid);
            ScrollToBottom();
                }));
            }
        }
        /// <summary>
        /// Replays one day's history file. Only the first .dat file in the folder is read, using
        /// Encoding.Default to match InitWriteFile, and with no .dat file files[0] throws to the
        /// caller. A line starting with the own or the peer's Jid is a header and sets NameState.
        /// Later lines are collected until one ends with "&lt;@@&gt;", and the record is then drawn
        /// on that side. Empty lines are skipped, so blank lines inside a body are lost.
        /// </summary>
        private void getHistoryMess(UserInfo userInfo,string Fi) {
            int NameState = 0;
            string[] files = Directory.GetFiles(Fi, "*.dat");
            string[] alllines = File.ReadAllLines(files[0], System.Text.Encoding.Default);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < alllines.Length; i++)
            {
                if (alllines[i] == "") {
                    continue;
                }
                string name = "";
                // user is set by searNikName before history loads; the nickname arrives later
                // with the vCard reply.
                if (alllines[i].StartsWith(user.Jid.ToString()))
                {
                    if (user.NickName == null)
                    {
                        name = user.Jid.User;
                    }
                    else
                    {
                        name = user.NickName;
                    }
                    ShowMessage(alllines[i], 1, 1, name);
                    NameState = 1;
                }
                else if (alllines[i].StartsWith(userInfo.Jid.ToString()))
                {
                    if (userInfo.NickName == null)
                    {
                        name = userInfo.Jid.User;
                    }
                    else
                    {
                        name =userInfo.NickName;
                    }
                    ShowMessage(alllines[i], 2, 1, name);
                    NameState = 2;
                }
                else
                {
                    if (NameState == 1)
                    {
                        if (user.NickName == null)
                        {
                            name = user.Jid.User;
                        }
                        else
                        {
                            name = user.NickName;
                        }
                        sb.Append(alllines[i]).Append("\n");
                        if (alllines[i].EndsWith("<@@>"))
                        {
                            // The record ends with "<@@>" plus the appended "\n", which is 5
                            // characters. Example: "hi<@@>" becomes "hi<@@>\n" (7 characters), and
                            // Substring(0, 2) leaves "hi". A body spread over several lines keeps
                            // its inner line breaks.
                            int num1 = sb.ToString().Length - 5;
                            string str11 = sb.ToString().Substring(0, num1);
                            ShowMessage(str11, 1, 2, name);
                            sb.Clear();
                        }
                    }
                    else if (NameState == 2)
                    {
                        if (userInfo.NickName == null)
                        {
                             name = userInfo.Jid.User;
                        }
                        else
                        {
                            name = userInfo.NickName;
                        }
                        // Peer-side body lines are read as the own side's: "\n" appended and 5
                        // characters cut.
                        sb.Append(alllines[i]).Append("\n");
                        if (alllines[i].EndsWith("<@@>"))
                        {
                            int num2 = sb.ToString().Length - 5;
                            string str5 = sb.ToString().Substring(0, num2);
                            ShowMessage(str5, 2, 2, name);
                            sb.Clear();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 聊天内容中插入图片
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public ImageSource ChangeBitmapToImageSource(Bitmap bitmap)
        {
            // Copies the GDI+ pixels into a WPF BitmapSource through an HBITMAP. A null bitmap
            // gives a null source. The source keeps its own copy, so the HBITMAP and the bitmap
            // are released here.
            if (bitmap == null) { return null; }
            IntPtr hBitmap = bitmap.GetHbitmap();
            ImageSource wpfBitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                 hBitmap, IntPtr.Zero, Int32Rect.Empty,
                 System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(hBitmap);
            bitmap.Dispose();
            return wpfBitmap;
        }

        /// <summary>
        /// Frees the GDI bitmap handle that GetHbitmap creates, which WPF does not release.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        //获取png图片
        public Bitmap GetImageFromBase64(string base64string)
        {
            if (base64string == "" || base64string == null)
            {
                return null;
            }
            byte[] bt = Convert.FromBase64String(base64string);
            MemoryStream ms = new MemoryStream(bt); 
            Bitmap map = new Bitmap(ms);

            return map;
        }

        /// <summary>
        /// 修改聊天界面头像状态
        /// </summary>
        public void ChangeUserLogoStatu(UserInfo userInfo)
        {
            BrarozaCommon.Util.Log("改变聊天页面头像信息");
            UserLogo userLogo = userLogoList.Find(p => p.UserInfo.Jid == userInfo.Jid);
            if (userLogo != null)
            {
                if (userInfo.IsOnline == "0")
                {
                    if (userInfo.Pictu != "" && userInfo.Pictu != null)
                    {
                        userLogo.userImage.Source = ChangeBitmapToImageSource( GetImageFromBase64(userInfo.Pictu));
                    }
                    else
                    {
                        System.Uri imageFile = new System.Uri("pack://application:,,,/KChat;component/Image/online.png", UriKind.RelativeOrAbsolute);
                        userLogo.userImage.Source = new BitmapImage(imageFile);
                    }
                }
                else
                {
                    if (userInfo.Pictu != "" && userInfo.Pictu != null)
                    {
                        userLogo.userImage.Source = ChangeBitmapToImageSource(kChat.ToGray(GetImageFromBase64(userInfo.Pictu), 1));
                    }
                    else
                    {
                        System.Uri imageFile = new System.Uri("pack://application:,,,/KChat;component/Image/offline.png", UriKind.RelativeOrAbsolute);
                        userLogo.userImage.Source = new BitmapImage(imageFile);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the logo for userInfo, creating it when no listed logo's UserInfo Equals it. A
        /// new logo gets the click handler and goes to the front of the list. bActive selects the
        /// logo; otherwise the column is only redrawn. A null userInfo returns null.
        /// </summary>
        private UserLogo AddOneUserLogo(UserInfo userInfo, bool bActive)
        {
            if (userInfo == null)
                return null;
           
            for (int i = 0; i < userLogoList.Count; i++)
            {
                if (userInfo.Equals(userLogoList[i].UserInfo))
                {
                    if (bActive)
                    {
                        ActivateUserLogo(i);
                    }
                    return userLogoList[i];
                }
            }
            UserLogo newUserLogo = new UserLogo(userInfo, this);
            newUserLogo.MouseLeftButtonDown += new MouseButtonEventHandler(userLogo_MouseLeftButtonDown);
            // Inserting at 0 shifts every index, so ActivateUserLogo(0) below targets this new
            // logo.
            this.userLogoList.Insert(0, newUserLogo);
            if (bActive)
            {
                ActivateUserLogo(0);
            }
            else
            {
                InvalidateLeftUserLogo();
            }
            return newUserLogo;
        }
        private bool skipLogoClick = false;
        public bool SkipLogoClick
        {
            get { return skipLogoClick; }
            set { skipLogoClick = value; }
        }
        /// <summary>
        /// When SkipLogoClick is set, one click is swallowed and SkipLogoClick is cleared. This
        /// lets other code cancel the next logo click.
        /// </summary>
        private void userLogo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (SkipLogoClick) 
            { 
                SkipLogoClick = false; 
                return; 
            }
            UserLogo userLogo = sender as UserLogo;
            if (userLogo == null)
            {
                return;
            }

            // These tags mark the logo at once. PrivateChatTo then activates it again through
            // AddOneUserLogo, which resets every other logo.
            userLogo.GridUser.Tag = "1";
            userLogo.imagBor.Tag = "1";
            userLogo.nam.Tag = "1";
            int index1 = this.userLogoList.IndexOf(userLogo);
            PrivateChatTo(userLogoList[index1].UserInfo);
        }

        /// <summary>
        /// 设置当前聊天对象，并激活头像操作
        /// </summary>
        /// <param name="index"></param>
        private void ActivateUserLogo(int index)
        {
            for (int i = 0; i < userLogoList.Count; i++)
            {
                userLogoList[i].GridUser.Tag = "0";
                userLogoList[i].imagBor.Tag = "0";
                userLogoList[i].nam.Tag = "0";
                userLogoList[i].IsSelected = false;
            }
            userLogoList[index].GridUser.Tag = "1";
            userLogoList[index].imagBor.Tag = "1";
            userLogoList[index].nam.Tag = "1";
         
            userLogoList[index].IsSelected = true;

            InvalidateLeftUserLogo();
        }

        public List<UserLogo> UserLogoList
        {
            get { return userLogoList; }
            set { userLogoList = value; }
        }
        /// <summary>
        /// Rebuilds the left column from userLogoList in list order, so index 0 comes first. Each
        /// pass decodes every avatar from its base64 Pictu again, greyed through
        /// userLogo.UserInfo.UserLogo.ToGray when IsOnline is not "0".
        /// </summary>
        private void InvalidateLeftUserLogo()
        {
            leftUserPanel.Children.Clear();
            foreach (UserLogo userLogo in userLogoList)
            {
                // Every logo gets the same 50 by 53 size on each redraw.
                userLogo.Width = 50;
              userLogo.Height = 53;
                if (userLogo.UserInfo.IsOnline == "0")
                {
                    if (userLogo.UserInfo.Pictu != "" && userLogo.UserInfo.Pictu != null)
                    {
                        userLogo.userImage.Source =ChangeBitmapToImageSource(GetImageFromBase64(userLogo.UserInfo.Pictu));
                    }
                    else
                    {
                        System.Uri uri = new System.Uri("pack://application:,,,/KChat;component/Image/online.png", System.UriKind.RelativeOrAbsolute);
                        userLogo.userImage.Source = new BitmapImage(uri);
                    }
                }
                else
                {
                    if (userLogo.UserInfo.Pictu != ""&&userLogo.UserInfo.Pictu!=null)
                    {
                        userLogo.userImage.Source = ChangeBitmapToImageSource(userLogo.UserInfo.UserLogo.ToGray(GetImageFromBase64(userLogo.UserInfo.Pictu), 1));
                    }
                    else
                    {
                        System.Uri uri = new System.Uri("pack://application:,,,/KChat;component/Image/offline.png", System.UriKind.RelativeOrAbsolute);
                        userLogo.userImage.Source = new BitmapImage(uri);
                    }
                }

                if (userLogo.UserInfo.NickName == null)
                {
                    userLogo.txtBlock.Text = userLogo.UserInfo.Jid.User;
                }
                else
                {
                    userLogo.txtBlock.Text = userLogo.UserInfo.NickName;
                }
                userLogo.InvalidateOfflineMsgCount();
                leftUserPanel.Children.Add(userLogo);
                // After any add the Tag is "1". With an empty list the loop body never runs, and
                // the Tag keeps its previous value.
                if (this.leftUserPanel.Children.Count == 0)
                {
                    leftUserPanel.Tag = "0";
                }
                else
                {
                    leftUserPanel.Tag = "1";
                }
            }
        }
        /// <summary>
        /// 将滚动条滚动到最低端
        /// </summary>
        public void ScrollToBottom()//滚动条滚动方法
        {
            this.scrollViewer.ScrollToBottom();
        }
        /// <summary>
        /// Used only by the greeting in PrivateChatTo.
        /// </summary>
        int count = 0;
        /// <summary>
        /// 当前聊天对象
        /// </summary>
        private UserLogo currentChatTarget;
        public UserLogo CurrentChatTarget
        {
            get { return currentChatTarget; }
            set { currentChatTarget = value; }
        }
        /// <summary>
        /// Sends content from the input panel to the current chat target. It returns false for a
        /// bare "\r", blank text, when RequestLoginIfNotLogged returns true, or with no target.
        /// Otherwise the text is sent, drawn on the own side, written as a type 1 record and added
        /// to the target's in-memory history, and true is returned.
        /// </summary>
        public bool Say(string content)
        {
            if (content.Equals("\r")||content.Trim().Equals(""))//[{enter}] 回车符是未被捕获的,所以需要手动检测
                return false;
            if (KChatMainWnd.MainWnd.RequestLoginIfNotLogged())
                return false;
            BrarozaCommon.Util.Log("content=" + content);
            if (currentChatTarget != null)
            {
                BrarozaCommon.Util.Log("currentChatTarget="+this.currentChatTarget.UserInfo.Jid);
                // Sending comes first. The drawing, the file record and the in-memory history
                // follow only if SayTo returns without throwing.
                connection.SayTo(this.currentChatTarget.UserInfo.Jid, content);
                BrarozaCommon.Util.Log("发送文字信息：");
                ShowMessageToScreen(user, content, false,DateTime.Now);
                WriteMessage(content, 1, user.Jid, this.currentChatTarget.UserInfo.Jid, System.DateTime.Now);
                BrarozaCommon.Util.Log("AddMessage content="+content);
                this.currentChatTarget.UserInfo.AddMessage(connection.MyJID, content, System.DateTime.Now);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Saves base64 image data as a JPEG and returns the decoded bitmap. Type 1 (sent) writes
        /// to Content\&lt;Fromjd user&gt;\&lt;Tojd user&gt;\picture\&lt;today&gt;\, and type 2
        /// (received) to Content\&lt;Tojd user&gt;\&lt;Fromjd user&gt;\picture\&lt;today&gt;\. Any
        /// other type, or a decode or save failure, returns null.
        /// </summary>
        public Bitmap GetImageFromBase64(string base64string, int i, Jid Fromjd, Jid Tojd)
        {
            Bitmap bitmap = null;
            if (i == 1)
            {
                BrarozaCommon.Util.Log(Fromjd.User + "发送给" + Tojd.User + ":" + base64string);
                string UserDir = appdatapath + @"\Content\" + Fromjd.User + @"\" + Tojd.User + @"\picture" + @"\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!Directory.Exists(UserDir))
                {
                    Directory.CreateDirectory(UserDir);
                }
                // The name stamp is HHmmss followed by the unpadded millisecond, so 09:30:15.007
                // gives "0930157".
                string tt = System.DateTime.Now.ToString("HHmmss") + System.DateTime.Now.Millisecond;
                FilePath = UserDir + Fromjd.User + "发送给" + Tojd.User + tt + ".jpg";
                try
                {

                    byte[] bt = Convert.FromBase64String(base64string);
                    MemoryStream ms = new MemoryStream(bt);
                    bitmap = new Bitmap(ms);
                    bitmap.Save(FilePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    ms.Close();
                }
                catch (Exception e5)
                {
                    BrarozaCommon.Util.Log(e5.ToString());
                    return null;
                }
            }
            else if (i == 2)
            {
                string urldir = appdatapath + @"\Content\" + Tojd.User + @"\" + Fromjd.User + @"\picture" + @"\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";//图片临时文件存放处
                if (!Directory.Exists(urldir))
                {
                    Directory.CreateDirectory(urldir);
                }
                string tt = System.DateTime.Now.ToString("HHmmss") + System.DateTime.Now.Millisecond;
                FilePath = urldir + Tojd.User + "接收" + Fromjd.User + tt + ".jpg";
                BrarozaCommon.Util.Log(Tojd.User + "接收" + Fromjd.User + ":" + base64string);
                try
                {
                    byte[] bt = Convert.FromBase64String(base64string);
                    MemoryStream ms = new MemoryStream(bt);
                    bitmap = new Bitmap(ms);
                    bitmap.Save(FilePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    ms.Close();
                }
                catch (Exception e5)
                {
                    BrarozaCommon.Util.Log(e5.ToString());
                    return null;
                }
            }
            return bitmap;
        }
       

        /// <summary>
        /// Appends one record to the day's history file. Type 1 (sent) uses Content\&lt;Fromjd
        /// user&gt;\&lt;Tojd user&gt;\Message\&lt;today&gt;\&lt;Tojd user&gt;.dat, and type 2
        /// (received) uses Content\&lt;Tojd user&gt;\&lt;Fromjd
        /// user&gt;\Message\&lt;today&gt;\&lt;Fromjd user&gt;.dat. So both sides of a chat land in
        /// one file named after the peer. Other types write nothing. The folder uses the current
        /// date, while the header carries date.
        /// </summary>
        public void WriteMessage(string base64string, int i, Jid Fromjd, Jid Tojd, DateTime date)
        {
            if (i == 1)
            {
                BrarozaCommon.Util.Log(Fromjd.User + "发送给" + Tojd.User + ":" + base64string);
                string UserDir = appdatapath + @"\Content\" + Fromjd.User + @"\" + Tojd.User + @"\Message" + @"\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!Directory.Exists(UserDir))
                {
                    Directory.CreateDirectory(UserDir);
                }
                MessageFilePath = UserDir + Tojd.User + ".dat";
                InitWriteFile(MessageFilePath);
                // A record is the header "<Fromjd>   yyyy-MM-dd HH:mm:ss", with three spaces,
                // followed by the body with "<@@>" appended. getHistoryMess and ShowMessage rely
                // on both.
                string name = Fromjd + "   " + date.ToString("yyyy-MM-dd HH:mm:ss");
                orderW.WriteLine(name);
                name = base64string;
                orderW.WriteLine(name + "<@@>");
                orderW.Flush();
                orderS.Flush();
                // The writer and stream are closed after each record, so the next call reopens the
                // file in append mode through InitWriteFile.
                orderW.Close();
                orderS.Close();
            }
            else if (i == 2)
            {
                string urldir = appdatapath + @"\Content\" + Tojd.User + @"\" + Fromjd.User + @"\Message" + @"\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!Directory.Exists(urldir))
                {
                    Directory.CreateDirectory(urldir);
                }
                MessageFilePath = urldir + Fromjd.User + ".dat";
                InitWriteFile(MessageFilePath);
                string name = Fromjd + "   " + date.ToString("yyyy-MM-dd HH:mm:ss");
                orderW.WriteLine(name);
                name = base64string;
                orderW.WriteLine(name + "<@@>");
                orderW.Flush();
                orderS.Flush();
                orderW.Close();
                orderS.Close();
            }
        }

      

        /// <summary>
        /// Opens fileName for appending into orderS and orderW. It returns without opening anything
        /// when the name is null, empty, or has no '\' or '/', leaving both fields as they were.
        /// The folder part, up to the last separator, is created when missing.
        /// </summary>
        private void InitWriteFile(string fileName)
        {
            try
            {
                if (fileName == null || fileName == "") return;
                string filePath = "";
                if ((fileName.IndexOf('\\')) >= 0)
                {
                    filePath = fileName.Substring(0, fileName.LastIndexOf('\\') + 1);
                }
                else if (((fileName.IndexOf('/')) >= 0))
                {
                    filePath = fileName.Substring(0, fileName.LastIndexOf('/') + 1);
                }
                else
                {
                    return;
                }
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                // A missing file is first created empty with CreateNew and closed, then opened
                // again in Append mode like an existing one.
                if (File.Exists(fileName))
                {
                    orderS = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                }
                else
                {
                    orderS = new FileStream(fileName, FileMode.CreateNew, FileAccess.Write);
                    orderS.Flush();
                    orderS.Close();
                    orderS = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                }
                // Encoding.Default is the system code page, and getHistoryMess reads with the same
                // encoding.
                orderW = new StreamWriter(orderS, System.Text.Encoding.Default);
                orderW.AutoFlush = true;
            }
            catch (Exception er)
            {
                // Errors reach WriteMessage, which does not catch them.
                throw er;
            }
        }

        /// <summary>
        /// Detects a double click on an inline picture. Each click adds to num and starts its own
        /// 300 ms timer that sets num back to 0. Example: clicks at 0 and 200 ms make num 2, which
        /// is even, so the viewer opens. If the second click comes after 300 ms, the first timer
        /// has already reset num, so it counts as 1 again.
        /// </summary>
        private void MasterImage_MouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
        { 
       BrarozaCommon.Util.Log("双击显示图片");

            num++;
            // A new DispatcherTimer is made per click and stopped by its own Tick, so earlier
            // timers keep running until they fire once.
            System.Windows.Threading.DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 0, 0, 300);
            timer.Tick += new EventHandler(delegate(object s, EventArgs e1)
            {
                timer.IsEnabled = false;
                num = 0;

            });
            timer.IsEnabled = true;
            if (num % 2 == 0)
            {
                timer.IsEnabled = false;
                num = 0;
                try
                {
                    Image Real_chatImage = sender as Image;
                    if (Real_chatImage == null)
                    {
                        return;
                    }
                    ShowPicture spc = new ShowPicture(Real_chatImage);
                    // The viewer window is opened with Show, not ShowDialog, and owned by
                    // API.GetMainWindow(). window_KeyUp closes it on Escape.
                    Window dialog = GetWindow("", spc, API.GetMainWindow());
                    dialog.Show();
                    dialog.ShowInTaskbar = false;
                }
                catch (Exception E2)
                {
                    BrarozaCommon.Util.Log(E2.ToString());
                }
        }
        }

        /// <summary>
        /// Attached to MouseRightButtonUp. It builds a new two-item menu on each release and
        /// assigns it to the picture. Both items carry the picture in Tag for PasteOrSave.
        /// </summary>
        private void MasterImage_MouseRightButtonDown(Object sender, MouseButtonEventArgs e)
        {
            Image image = sender as Image;
            ContextMenu contextMenu = new ContextMenu();
            MenuItem paste = new MenuItem();
            paste.Click += new RoutedEventHandler(PasteOrSave);
            paste.Header = "复制";
            paste.Tag = image;
            contextMenu.Items.Add(paste);

            paste = new MenuItem();
            paste.Click += new RoutedEventHandler(PasteOrSave);
            paste.Header = "保存";
            paste.Tag = image;
            contextMenu.Items.Add(paste);
            image.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Handles both menu items, told apart by their Header text, so renaming a header in
        /// MasterImage_MouseRightButtonDown needs the same change here. The picture's Source is
        /// cast to BitmapSource.
        /// </summary>
        private void PasteOrSave(Object sender, RoutedEventArgs e)
        {
            MenuItem miselect = sender as MenuItem;
            Image img = miselect.Tag as Image;
            BitmapSource bitmapSource = (BitmapSource)img.Source;
            if (miselect.Header.ToString() == "复制")
            {
                // Copy places the displayed BitmapSource on the clipboard as an image.
                Clipboard.SetImage(bitmapSource);
            }
            else if (miselect.Header.ToString() == "保存")
            {
                try
                {
                    System.Windows.Forms.SaveFileDialog files = new System.Windows.Forms.SaveFileDialog();
                    files.Filter = "JPEG 文件(*.jpg,*.jpeg)|*.jpg;*.jpeg|BMP 文件(*.bmp)|*.bmp|PNG 文件(*.png)|*.png|GIF 文件(*.gif)|*.gif";
                    files.AddExtension = true;
                    files.DefaultExt = ".jpg";
                    files.CheckFileExists = false;
                    if (files.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        string fileName = files.FileName;
                        // The file is always written with the PNG encoder, whatever extension the
                        // chosen filter or typed name has.
                        PngBitmapEncoder pngEncoder = new PngBitmapEncoder();
                        pngEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                        using (Stream stm = File.Create(fileName))
                        {
                            pngEncoder.Save(stm);
                        }
                    }
                }
                catch (Exception error)
                {
                    BrarozaCommon.Util.Log("右键保存出错：" + error.ToString());
                }
            }
        }

    }

}
