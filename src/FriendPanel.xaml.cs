/*
 * Runs the friend panel of the chat window. It turns XMPP roster pushes into bars placed in group
 * sections, runs user searches and lists their results, and fills in names, notes and pictures
 * from vCard replies. Roster pushes arrive through RosterItemNotify, and AddRoster picks a handler
 * from each item's Ask and Subscription pair. Those handlers move a contact's UserBar between the
 * request group and the named friend groups. A search goes out as a jabber:iq:search form, each
 * hit gets its own vCard request, and each vCard reply adds a UserAddBar to friendAdd. groupDict,
 * guarded by lockObject2, maps group names to GroupBar sections, lockObject guards the friendAdd
 * children, and RecreateFriendPanel needs an empty groupDict, which is why Clear empties it first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.search;
using agsXMPP.protocol.iq.vcard;
using agsXMPP.protocol.x.data;
using BrarozaCommon;
using agsXMPP.protocol.iq.roster;
using Data = agsXMPP.protocol.x.data.Data;
using Field = agsXMPP.protocol.x.data.Field;
using IQ = agsXMPP.protocol.client.IQ;
using Item = agsXMPP.protocol.x.data.Item;
using RosterItem = agsXMPP.protocol.iq.roster.RosterItem;
using Uri = System.Uri;


namespace KChat
{
    /// <summary>
    /// 上侧的好友面板
    /// </summary>
    public partial class FriendPanel : UserControl
    {
        /// <summary>
        /// Group used when a roster item arrives without any group name; AddToGroup creates its
        /// section the first time it is needed.
        /// </summary>
        private const string defaultgroupname = "默认组";   //默认分组

        private const string subscribegroup = "好友申请";   //工作组的名称

        /// <summary>
        /// Group that AddRosterTo_NewFriend uses instead of the roster group when the contact's
        /// Username is "1".
        /// </summary>
        private const string XiaoMiGroupName = "盈聊小秘";

        /// <summary>
        /// Main window that supplies the connection, the ToGray helper and myPanel; the connection
        /// property reads through it on every use.
        /// </summary>
        private KChatMainWnd kChat;

        private string _IdFieldRequest;

        private string _IdSearchRequest;

        private bool _IsOldSearch;

        private UserInfo user;

        /// <summary>
        /// Builds the XAML content, then an empty panel holding only the request group. groupDict
        /// is still empty at this point, so the Add in RecreateFriendPanel cannot meet a duplicate
        /// key.
        /// </summary>
        public FriendPanel(KChatMainWnd aKChat)
        {
            InitializeComponent();

            // Stored before RecreateFriendPanel runs, though only later calls such as searches and
            // roster handlers read the connection through it.
            kChat = aKChat;
            _IdFieldRequest = null;
            _IdSearchRequest = null;
            RecreateFriendPanel();
        }

        /// <summary>
        /// The connection is looked up through kChat each time, so a connection replaced on the
        /// main window is seen at once; it is null only when no main window was given.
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




        #region 窗体数据

        /// <summary>
        /// 清空好友列表
        /// </summary>
        public void Clear()
        {
            // Search results and group sections are cleared under their own locks. Both must be
            // empty before RecreateFriendPanel re-adds the request group, or its groupDict.Add
            // would throw on the duplicate key.
            lock (lockObject)
            {
                friendAdd.Children.Clear();
            }

            // Forgets every unsubscribe flag, so the next NONE/TO push for a former contact is
            // handled as a fresh request and approved rather than removed.
            unsubscribeDict.Clear();

            lock (lockObject2)
            {
                groupDict.Clear();
            }

            RecreateFriendPanel();
        }

        /// <summary>
        /// Guards friendAdd.Children, the list of search results shown as UserAddBar items.
        /// </summary>
        private object lockObject = new object();
        /// <summary>
        /// Guards groupDict. C# Monitor locks are re-entrant, so a roster handler can hold this
        /// lock and still call the lookup and remove helpers that take it again on the same thread.
        /// </summary>
        private object lockObject2 = new object();

        /// <summary>
        /// Per-contact flag kept by AddRoster: true after a push whose Ask is unsubscribe, false
        /// after a later push without it. ProcessRoster_NONE_TO reads it to tell an ended
        /// friendship from a new request.
        /// </summary>
        private Dictionary<Jid, bool> unsubscribeDict = new Dictionary<Jid, bool>();

        /// <summary>
        /// Maps a group name to its section. Sections are added to friendsPane in the order their
        /// names are first used, below the request group.
        /// </summary>
        private Dictionary<string, GroupBar> groupDict = new Dictionary<string, GroupBar>();

        /// <summary>
        /// 重新创建空的面板
        /// 
        /// 工作组
        /// 
        /// </summary>
        private void RecreateFriendPanel()
        {
            // Removes every section from the screen, but groupDict is left alone, so the caller
            // must have emptied it before this runs.
            friendsPane.Children.Clear();
            GroupBar grb = new GroupBar(subscribegroup);
            friendsPane.Children.Add(grb);
            lock (lockObject2)
            {
                groupDict.Add(subscribegroup, grb);
            }
        }


        #endregion

        #region 搜索

        /// <summary>
        /// 当点击搜索按钮的时候加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Util.Log("用户搜索");
            // Any percent sign, even after trimming, ends the handler with no request sent and the
            // earlier results left in place.
            if (tbSearch.Text.Trim().Contains("%"))
                return;
            // The search is sent only when RequestLoginIfNotLogged returns false; the untrimmed
            // text is what gets passed on.
            if (!KChatMainWnd.MainWnd.RequestLoginIfNotLogged())
                RequestSearch(tbSearch.Text);
        }

        /// <summary>
        /// 根据查询字符串belike搜索相关用户
        /// </summary>
        /// <param name="text"></param>
        private void RequestSearch(string text)
        {
            Util.Log("text=" + text);
            // The submitted form holds two boolean fields, Name and Username, both true; a
            // single-line field named search that carries the query; and a hidden FORM_TYPE of
            // jabber:iq:search.
            var xdata = new Data(XDataFormType.submit);
            var f = new Field(FieldType.Boolean);
            f.SetValueBool(true);
            f.Var = "Name";
            xdata.AddField(f);
            f = new Field(FieldType.Boolean);
            f.SetValueBool(true);
            f.Var = "Username";
            xdata.AddField(f);

            f = new Field(FieldType.Text_Single);
            f.AddValues(new string[] { text });
            f.Var = "search";
            xdata.AddField(f);
            f = new Field(FieldType.Hidden);
            f.AddValue("jabber:iq:search");
            f.Var = "FORM_TYPE";
            xdata.AddField(f);



            var search = new SearchIq();

            search.Query.Data = xdata;
            // The search service is addressed as the search subdomain of the user's own server, so
            // a server host S gives search.S.
            search.To = new Jid("search." + connection.MyJID.Server);
            search.Type = IqType.set;

            // Dropping the grabber entry for the previous request means a late reply to an older
            // search never reaches OnSearchResult and never mixes its users into the new list.
            if (_IdSearchRequest != null)
            {
                //移除之前的搜索
                connection.IqGrabber.Remove(_IdSearchRequest);
            }
            // The id is kept before sending so that the next search can withdraw this one.
            _IdSearchRequest = search.Id;
            Util.Log("发送IQ");
            connection.IqGrabber.SendIq(search, OnSearchResult, null);

            //清空之前的搜索结果
            lock (lockObject)
            {
                // The list is cleared while the click is still being handled on the UI thread.
                // Replies reach the list only through dispatcher calls, so bars from this search
                // are added after the clear.
                friendAdd.Children.Clear();
            }
        }


        //判断何时出现scrollbar
        private bool NeedShowScrollBar()
        {
            // True when the content is taller than the visible area; for example, an extent of 500
            // against a viewport of 300 gives true.
            if (this.scrollViewer.ExtentHeight > this.scrollViewer.ViewportHeight)
                return true;
            else return false;
        }

        private void scrollViewer_MouseEnter(object sender, MouseEventArgs e)
        {
            // Tag is worked out again on every entry, so results added while the pointer was
            // elsewhere are counted.
            if (NeedShowScrollBar())
            {
                //1表示出现滚动条
                this.scrollViewer.Tag = 1;
            }
            else
            {
                //0表示隐藏滚动条
                this.scrollViewer.Tag = 0;
            }
        }

        private void scrollViewer_MouseLeave(object sender, MouseEventArgs e)
        {
            //鼠标离开后禁止滚动
            this.scrollViewer.Tag = 0;
        }

        /// <summary>
        /// Reply handler for the search IQ. A reply with no data form shows nothing, which leaves
        /// the cleared list empty.
        /// </summary>
        private void OnSearchResult(object sender, IQ iq, object data)
        {
            Util.Log("");
            var xdata = ((Search)iq.Query).Data;
            if (xdata != null)
            {
                ShowData(xdata);
            }
        }
        //显示搜索到的结果
        private void ShowData(Data xdata)
        {
            Util.Log("");
            // lock(this) is held for the whole synchronous Invoke, so two result sets are never
            // processed at the same time. The item loop itself runs on the UI thread.
            lock (this)
            {
                if (Application.Current != null)
                    Application.Current.Dispatcher.Invoke((System.Action)(() =>
                                                                 {
                                                                     var items = xdata.GetItems();

                                                                     // Counts users that are accepted, not items. After
                                                                     // the tenth vCard request the loop stops, so at most
                                                                     // ten results are fetched per search.
                                                                     int index = 0;
                                                                     foreach (Item item in items)
                                                                     {
                                                                         string name = null;
                                                                         string username = null;
                                                                         Jid jid = null;
                                                                         // Each item carries its columns as fields. Only
                                                                         // name, username and jid, compared without regard to
                                                                         // case, are read, and any other field is ignored.
                                                                         foreach (Field field in item.GetFields())//将同一item的所有字段
                                                                         {

                                                                             var var = field.Var;
                                                                             var xfield = item.GetField(var);//获取<item>标签中var对应的字段

                                                                             if (var.ToLower().Equals("name"))
                                                                             {
                                                                                 name = field.GetValue();
                                                                             }
                                                                             else if (var.ToLower().Equals("username"))
                                                                             {
                                                                                 username = xfield.GetValue();
                                                                             }
                                                                             else if (var.ToLower().Equals("jid"))//Item.GetField("jid")
                                                                             {
                                                                                 // The jid column is read as a Jid, and that Jid
                                                                                 // becomes the address of the vCard request and of
                                                                                 // the result bar.
                                                                                 jid = xfield.GetValueJid();
                                                                             }
                                                                         }
                                                                         Util.Log("name=" + name + "username=" + username + " jid=" + jid);
                                                                         // Items without a username or jid, and the logged-in
                                                                         // user's own entry, are skipped and do not count
                                                                         // toward the limit of ten.
                                                                         if (username != null && jid != null && username != connection.MyJID.User)
                                                                         {
                                                                             // admin and guest are filtered regardless of case;
                                                                             // authenticate_server is filtered only in exact
                                                                             // case.
                                                                             if (!username.ToLower().Equals("admin")
                                                                                 && !username.ToLower().Equals("guest")
                                                                                 && !username.Equals("authenticate_server"))//此行判断是否需要去除引导用户
                                                                             {
                                                                                 // IsFriend is set only when the JID already sits in
                                                                                 // a friend group, so members of the request group
                                                                                 // still show as non-friends.
                                                                                 UserInfo us = new UserInfo(jid);
                                                                                 if (GetFromFriendList(jid) != null)
                                                                                     us.IsFriend = true;
                                                                                 //此处获取搜索到的用户的ｖｃａｒｄ

                                                                                 conn = connection;
                                                                                 // Each accepted user gets its own vCard request. The
                                                                                 // UserInfo travels as callback state so ShowResult
                                                                                 // can fill it, and conn, captured just above, is the
                                                                                 // connection ShowResult hands to the new bar.
                                                                                 VcardIq reqvc1 = new VcardIq(agsXMPP.protocol.client.IqType.get);
                                                                                 reqvc1.To = jid;
                                                                                 connection.IqGrabber.SendIq(reqvc1, ShowResult, us);


                                                                                 // Incremented only after a request has gone out, so
                                                                                 // skipped items never use up one of the ten slots.
                                                                                 index++;
                                                                                 if (index >= 10)
                                                                                     break;
                                                                             }
                                                                         }
                                                                     }
                                                                 }));
            }
        }

        /// <summary>
        /// Connection captured by ShowData and passed later to each UserAddBar that ShowResult
        /// builds.
        /// </summary>
        KChatConnection conn;

        /// <summary>
        /// vCard reply for one search hit. It finds NICKNAME, BINVAL and LABEL in the raw inner XML
        /// by tag position rather than through a parser, fills the UserInfo passed as state, and
        /// then queues the bar creation on the dispatcher.
        /// </summary>
        private void ShowResult(object sender, IQ iq, object data)
        {
            string s1;
            string xml = iq.InnerXml;
            Util.Log("当搜索到用户的时候，显示这些用户的信息  :" + xml);
            string name = "";
            // name becomes all the text before the last closing NICKNAME tag; without that tag it
            // stays empty and is not used.
            if (xml.LastIndexOf("</NICKNAME>") != -1)
            {
                name = xml.Remove(xml.LastIndexOf("</NICKNAME>"));
            }
            // Shown when the vCard has no NICKNAME element.
            string nickname = "未知昵称";
            if (xml.LastIndexOf("<NICKNAME>") != -1)
            {
                // Worked example: with InnerXml "<vCard><NICKNAME>Tom</NICKNAME></vCard>", name
                // keeps everything before "</NICKNAME>", the substring starts at "<NICKNAME>", and
                // Remove(0, 10) drops that 10-character tag, leaving "Tom".
                nickname = name.Substring(xml.LastIndexOf("<NICKNAME>"), name.Length - xml.LastIndexOf("<NICKNAME>")).Remove(0, 10);
            }

            // The state object is the UserInfo that ShowData created for this JID, so filling it
            // here is what the new bar will display.
            UserInfo us = (UserInfo)data;

            us.NickName = nickname;
            try
            {
                // The picture is cut from the last <BINVAL> to its closing tag, and Substring(8)
                // drops the 8-character opening tag, so "<BINVAL>xyz</BINVAL>" yields "xyz". Any
                // failure in this cut leaves Pictu empty instead of ending the reply.
                if (xml.LastIndexOf("<BINVAL>") != -1)
                {
                    s1 = xml.Substring(xml.LastIndexOf("<BINVAL>"));
                    s1 = s1.Remove(s1.LastIndexOf("</BINVAL>")).Substring(8);
                    us.Pictu = s1;
                }
                else
                {
                    us.Pictu = "";
                }
            }
            catch (Exception ex)
            {
                Util.Log(ex.ToString());
                us.Pictu = "";
            }

            string note = "";
            // The note follows the same scheme: Substring(7) drops "<LABEL>", so
            // "<LABEL>hi</LABEL>" yields "hi". Without a LABEL element the note is empty.
            if (xml.LastIndexOf("<LABEL>") != -1)
            {
                note = xml.Substring(xml.LastIndexOf("<LABEL>"));
                note = note.Remove(note.LastIndexOf("</LABEL>")).Substring(7);
            }
            us.Note = note;

            // BeginInvoke returns at once. Bars are built on the UI thread in the order replies
            // arrive, which need not match the order of the search items.
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate
            {
                UserAddBar up = new UserAddBar(us, true, conn);
                lock (lockObject)
                {
                    friendAdd.Children.Add(up);
                }
            }), new object[0]);
        }


        /// <summary>
        /// 发送查询的相关请求  
        /// </summary>
        private void RequestSearchFields()
        {
        }

        /// <summary>
        /// 按回车键进行搜索
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tbSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the same path as the button. Button_Click never reads its sender or event
            // arguments, so passing nulls is harmless.
            if (e.Key == Key.Enter)
            {
                //直接点击搜索按钮
                Button_Click(null, null);
            }
        }

        #endregion




        /// <summary>
        /// Callback shape for handing a refreshed UserInfo on once SearchUserResult has parsed its
        /// vCard.
        /// </summary>
        public delegate void MethodDelegate(UserInfo user);

        /// <summary>
        /// A single shared slot. RosterEnd overwrites it for each entry it dequeues, and every
        /// SearchUserResult calls whatever delegate it holds when the reply is handled, so all
        /// pending replies use the last one set.
        /// </summary>
        MethodDelegate mes;

        #region 查询好友的姓名





        //传过来的参数是第一个参数，第二个参数jid  参考WorkerBase的91行
        public object ob = new object();
        /// <summary>
        /// Pending vCard lookups, each an object array with the delegate at index 0 and the JID at
        /// index 1. An entry holding other types comes out as null from the as casts.
        /// </summary>
        public Queue<object[]> que = new Queue<object[]>();

        //具体操作放到WorkBase的91行
        public void RosterStart()
        {
        }


        /// <summary>
        /// 当得到了花名册后开始查询昵称等信息。
        /// 
        /// 底部为花名册刷新时
        /// </summary>
        public void RosterEnd()
        {
            // Drains the queue: each entry sends one vCard request before the next is taken, and
            // the loop stops the first time it finds the queue empty.
            bool isWhile = true;
            while (isWhile)
            {
                if (que.Count != 0)
                {
                    object[] aa = que.Dequeue();
                    mes = aa[0] as MethodDelegate;
                    Jid jid = aa[1] as Jid;
                    SearchUser(jid);
                }
                else
                {
                    isWhile = false;
                }
            }
        }


        /// <summary>
        /// 发送查询昵称的IQ
        /// 根据Jid发送相应的VcardIq包
        /// 主要是为了得到相关的昵称信息
        /// </summary>
        /// <param name="item"></param>
        private void SearchUser(Jid jid)
        {
            // The reply goes to SearchUserResult with no state, so that handler finds the contact
            // again from iq.From.
            VcardIq reqvc1 = new VcardIq(agsXMPP.protocol.client.IqType.get);
            reqvc1.To = jid;
            Util.Log("查找昵称:" + reqvc1.To);
            connection.IqGrabber.SendIq(reqvc1, SearchUserResult, null);
        }




        /// <summary>
        /// 查询接受到的包，并将包中的信息加到items集合中。
        /// 
        /// 减去查询到的结果
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="iq"></param>
        /// <param name="data"></param>
        private void SearchUserResult(object sender, IQ iq, object data)
        {
            // Parses the vCard on the UI thread and writes the picture into the shared TuPian
            // field, so GetPict afterwards returns the picture from the last reply of any kind.
            // Replies from JIDs that UserManager does not know are dropped without calling mes.
            if (Application.Current != null)
                Application.Current.Dispatcher.Invoke((System.Action)(() =>
                {
                    string xml = iq.InnerXml;
                    string name = "";
                    if (xml.LastIndexOf("</NICKNAME>") != -1)
                    {
                        name = xml.Remove(xml.LastIndexOf("</NICKNAME>"));
                    }
                    // Same default as in ShowResult when the vCard has no nickname.
                    string nickname = "未知昵称";
                    if (xml.LastIndexOf("<NICKNAME>") != -1)
                    {
                        // The start index comes from the full text but is applied to the shortened
                        // name string. This works because name is a prefix of xml and the opening
                        // tag comes before the closing tag.
                        nickname = name.Substring(xml.LastIndexOf("<NICKNAME>"), name.Length - xml.LastIndexOf("<NICKNAME>")).Remove(0, 10);
                    }

                    try
                    {
                        // Picture and note are cut with the same tag offsets as in ShowResult: 8
                        // characters for <BINVAL> and 7 for <LABEL>.
                        if (xml.LastIndexOf("<BINVAL>") != -1)
                        {
                            string pic = xml.Substring(xml.LastIndexOf("<BINVAL>"));
                            pic = pic.Remove(pic.LastIndexOf("</BINVAL>")).Substring(8);
                            TuPian = pic;
                        }
                        else
                        {
                            TuPian = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.Log(ex.ToString());
                        TuPian = "";
                    }

                    string note = "";
                    if (xml.LastIndexOf("<LABEL>") != -1)
                    {
                        note = xml.Substring(xml.LastIndexOf("<LABEL>"));
                        note = note.Remove(note.LastIndexOf("</LABEL>")).Substring(7);
                    }

                    //从我的花名册列表里寻找，找到后赋值nickname不为null
                    //根据此条件对用户进行指定的分组
                    if (UserManager.ContainsUser(iq.From))
                    {
                        // The shared UserInfo for this JID is updated in place, so every bar
                        // already bound to it sees the new values once it redraws.
                        UserInfo us = UserManager.GetUserInfo(iq.From);
                        us.NickName = nickname;
                        us.Pictu = TuPian;
                        us.Note = note;
                        // Handed to whichever delegate mes holds now, which may come from a
                        // different queue entry than the one that asked for this JID.
                        mes(us);

                    }
                }));
        }

        #endregion
        #region 响应花名册更改

        /// <summary>
        /// 响应谁加我为好友的
        /// </summary>
        /// <param name="item"></param>
        public void RosterItemNotify(RosterItem item)
        {
            //如果不是移除请求
            if (item.Subscription != SubscriptionType.remove)
            {
                Util.Log("服务器发来的对方用户状态变化的信息:" + item.Jid + item.Subscription);
                // Every push except remove goes through AddRoster, which does its work
                // synchronously on the UI thread.
                AddRoster(item);
            }
            else
            {
                //item.Subscription=SubscriptionType.remove和item.Subscription== SubscriptionType.both并不能保证双方是否已经互为好友，所以根据item.Ask做区分用补充
                //之前是双方为好友，只要这个包发过来就直接删除不合理
                //之前以为remove状态就是删除，事实上服务器可能再发送一个both的请求来表示保持互为好友的状态。所以根据was的类型进行删除
                if (item.Subscription == SubscriptionType.remove)
                    RemoveRoster(item);
            }
        }


        /// <summary>
        /// 发送查询昵称的IQ
        /// 通过Jid去查询相关的昵称信息
        /// </summary>
        /// <param name="item"></param>
        private void SearchNiNameByJid(RosterItem item)
        {
            // Both overloads send the same vCard request and send the reply to SearchResult, which
            // refreshes any bar already showing this JID.
            VcardIq reqvc1 = new VcardIq(agsXMPP.protocol.client.IqType.get);
            reqvc1.To = item.Jid;
            Util.Log("查找昵称:" + reqvc1.To);
            connection.IqGrabber.SendIq(reqvc1, SearchResult, null);
        }

        //根据jid发送iq查询nickname的方法
        public void SearchNiNameByJid(Jid jid)
        {
            // Public form for callers that only have a JID; no state is attached, so the reply is
            // matched by its sender.
            VcardIq reqvc1 = new VcardIq(agsXMPP.protocol.client.IqType.get);
            reqvc1.To = jid;
            connection.IqGrabber.SendIq(reqvc1, SearchResult, null);
        }

        /// <summary>
        /// Returns the picture text last stored by SearchResult or SearchUserResult, or an empty
        /// string if none has been parsed yet.
        /// </summary>
        public string GetPict()
        {
            return TuPian;
        }

        /// <summary>
        /// Base64 picture text from the most recent vCard reply. Each reply overwrites it, so it is
        /// not tied to any one contact.
        /// </summary>
        public string TuPian = "";

        /// <summary>
        /// 根据返回来的iq信息判断这些信息中有没有Nickname，有的话查询
        /// 此方法里面查询nickname的方法十分的ｎｉｃｅ，当得到iq的返回包的时候先判断返回包是否为空，然后去刷新客户端的花名册，
        /// 也为一旦搜索到有相同的Ｊid发包，直接刷新客'户'端的花名册提供了可能
        /// 
        /// 显示用户名
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="iq"></param>
        /// <param name="data"></param>
        private void SearchResult(object sender, IQ iq, object data)
        {
            // Runs synchronously on the UI thread. The outer try keeps a malformed vCard or a bad
            // picture from escaping the handler, while the inner try guards only the picture cut.
            if (Application.Current != null)
                Application.Current.Dispatcher.Invoke((System.Action)(() =>
                {
                    try
                    {
                        string xml = iq.InnerXml;
                        string name = "";
                        if (xml.LastIndexOf("</NICKNAME>") != -1)
                        {
                            name = xml.Remove(xml.LastIndexOf("</NICKNAME>"));
                        }
                        string nickname = "未知昵称";
                        if (xml.LastIndexOf("<NICKNAME>") != -1)
                        {
                            // Same prefix rule as the nickname parse in ShowResult: the index
                            // taken from xml is valid in name because name is xml cut at the
                            // closing tag. Remove(0, 10) drops "<NICKNAME>".
                            nickname = name.Substring(xml.LastIndexOf("<NICKNAME>"), name.Length - xml.LastIndexOf("<NICKNAME>")).Remove(0, 10);
                        }

                        try
                        {
                            if (xml.LastIndexOf("<BINVAL>") != -1)
                            {
                                string pic = xml.Substring(xml.LastIndexOf("<BINVAL>"));
                                pic = pic.Remove(pic.LastIndexOf("</BINVAL>")).Substring(8);
                                TuPian = pic;
                            }
                            else
                            {
                                TuPian = "";
                            }
                        }
                        catch (Exception ex)
                        {
                            Util.Log(ex.ToString());
                            TuPian = "";
                        }
                        string note = "";
                        if (xml.LastIndexOf("<LABEL>") != -1)
                        {
                            note = xml.Substring(xml.LastIndexOf("<LABEL>"));
                            note = note.Remove(note.LastIndexOf("</LABEL>")).Substring(7);
                        }
                        Util.Log("昵称搜寻 iq.from=" + iq.From + " nick=" + nickname);
                        //从我的花名册列表里寻找，找到后赋值nickname不为null
                        //根据此条件对用户进行指定的分组
                        if (UserManager.ContainsUser(iq.From))
                        {
                            // The shared UserInfo is updated first, so every bar found below reads
                            // the new nickname, note and picture through it.
                            UserInfo us = UserManager.GetUserInfo(iq.From);
                            us.NickName = nickname;
                            us.Pictu = TuPian;
                            us.Note = note;
                            UserBar userbar;
                            //从三个列表里判断需要改变nickname的userbar
                            userbar = GetFromMyReqList(iq.From);
                            // All three lookups run one after another, so every bar found for this
                            // JID is refreshed, not just the first.
                            if (userbar != null)
                            {
                                Util.Log("发现了Userbar:" + userbar.UserInfo.NickName);
                                userbar.OnPropertyChanged("Username");

                                //备注名的刷新
                                userbar.Notes.Text = userbar.UserInfo.Note;
                                // An empty note hides toolp; otherwise the note is copied into
                                // qianmin and toolp is shown.
                                if (userbar.UserInfo.Note == "")
                                {
                                    userbar.toolp.Visibility = System.Windows.Visibility.Hidden;
                                }
                                else
                                {
                                    userbar.qianmin.Text = userbar.UserInfo.Note;
                                    userbar.toolp.Visibility = System.Windows.Visibility.Visible;
                                }

                                //头像的刷新
                                if (userbar.UserInfo.Pictu != "")
                                {
                                    // Request bars show a stored picture in colour whatever the
                                    // contact's presence, unlike friend bars, which go through
                                    // showPic.
                                    userbar.ima.Source = ChangeBitmapToImageSource(GetImageFromBase64(userbar.UserInfo.Pictu));

                                }
                                else
                                {
                                    Uri uri = new Uri("pack://application:,,,/KChat;component/Image/online.png", UriKind.RelativeOrAbsolute);
                                    userbar.ima.Source = new BitmapImage(uri);
                                }
                            }

                            // Same refresh for a request sent to me, a bar of Type 1.
                            userbar = GetFromReqMeList(iq.From);
                            if (userbar != null)
                            {
                                Util.Log("发现了Userbar:" + userbar.UserInfo.NickName);
                                userbar.OnPropertyChanged("Username");

                                //备注名的刷新
                                userbar.Notes.Text = userbar.UserInfo.Note;
                                if (userbar.UserInfo.Note == "")
                                {
                                    userbar.toolp.Visibility = System.Windows.Visibility.Hidden;
                                }
                                else
                                {
                                    userbar.qianmin.Text = userbar.UserInfo.Note;
                                    userbar.toolp.Visibility = System.Windows.Visibility.Visible;
                                }
                                //头像的刷新
                                if (userbar.UserInfo.Pictu != "")
                                {
                                    userbar.ima.Source = ChangeBitmapToImageSource(GetImageFromBase64(userbar.UserInfo.Pictu));

                                }
                                else
                                {
                                    Uri uri = new Uri("pack://application:,,,/KChat;component/Image/online.png", UriKind.RelativeOrAbsolute);
                                    userbar.ima.Source = new BitmapImage(uri);
                                }
                            }

                            // Friend bars refresh their note the same way, but showPic picks
                            // colour or grey for the picture by presence.
                            userbar = GetFromFriendList(iq.From);
                            if (userbar != null)
                            {
                                Util.Log("发现了Userbar:" + userbar.UserInfo.NickName);
                                userbar.OnPropertyChanged("Username");

                                //备注名的刷新
                                userbar.Notes.Text = userbar.UserInfo.Note;
                                if (userbar.UserInfo.Note == "")
                                {
                                    userbar.toolp.Visibility = System.Windows.Visibility.Hidden;
                                }
                                else
                                {
                                    userbar.qianmin.Text = userbar.UserInfo.Note;
                                    userbar.toolp.Visibility = System.Windows.Visibility.Visible;
                                }
                                //头像的刷新
                                showPic(userbar);
                            }
                        }
                        else
                        {
                            Util.Log("该用户不存在");
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.Log(ex.ToString());
                    }
                }));
        }
        #endregion
        #region 头像转换方法
        //BitmapSource实质上是ImageSource，只是，一个是用于WPF，一个可以用于Winform控件中
        //需要添加引用PresentationCore
        public System.Windows.Media.ImageSource ChangeBitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            // A null bitmap, which GetImageFromBase64 returns for empty text, gives a null source,
            // so the image shows nothing.
            if (bitmap == null)
            {
                return null;
            }

            // GetHbitmap creates a GDI bitmap handle that CreateBitmapSourceFromHBitmap copies
            // from. The copy stands alone, so the handle and the bitmap are released here.
            IntPtr hBitmap = bitmap.GetHbitmap();
            ImageSource wpfBitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
            hBitmap, IntPtr.Zero, Int32Rect.Empty,
            BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(hBitmap);
            bitmap.Dispose();

            return wpfBitmap;
        }

        /// <summary>
        /// Frees the GDI handle made by GetHbitmap, which the WPF copy does not release.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        //从base64解析成Bitmap
        public System.Drawing.Bitmap GetImageFromBase64(string base64string)
        {
            // Empty or null text returns null without decoding. Malformed base64 makes
            // Convert.FromBase64String throw FormatException to the caller.
            if (base64string == "" || base64string == null)
            {
                return null;
            }
            Byte[] b = Convert.FromBase64String(base64string);
            // The stream is not closed here, because a System.Drawing Bitmap built from a stream
            // needs that stream for its whole lifetime. ChangeBitmapToImageSource disposes the
            // bitmap once it has copied it.
            MemoryStream ms = new MemoryStream(b);    //把Byte[]转换成，MemoryStream
            var bitmap = new System.Drawing.Bitmap(ms);

            return bitmap;
        }
        #endregion



        #region 根据jid搜索集合里是否存在这个jid
        /// <summary>
        /// Returns the first bar for jid found in any group except the request group, or null.
        /// Groups are checked in the dictionary's enumeration order, and any exception is logged
        /// and gives null.
        /// </summary>
        private UserBar GetFromFriendList(Jid jid)
        {
            Util.Log("jid=" + jid);
            UserBar userbar = null;
            lock (lockObject2)
            {
                try
                {
                    foreach (string keyvalue in groupDict.Keys)
                    {
                        if (!keyvalue.Equals(subscribegroup))//此处判断不是工作组，因为工作组里面的用户还没有成为好友
                        {
                            GroupBar bar = groupDict[keyvalue];
                            UserBar findbar = bar.ContainsUser(jid);
                            if (findbar != null)
                            {
                                userbar = findbar;
                                break;
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }

            return userbar;
        }

        //查找好友
        public UserBar GetFromFriend(Jid jid)
        {
            Util.Log("jid=" + jid);
            // Public lookup with the same search as GetFromFriendList: the first match outside the
            // request group, or null.
            UserBar userbar = null;
            lock (lockObject2)
            {
                try
                {
                    foreach (string keyvalue in groupDict.Keys)
                    {
                        if (!keyvalue.Equals(subscribegroup))//此处判断不是工作组，因为工作组里面的用户还没有成为好友
                        {
                            GroupBar bar = groupDict[keyvalue];
                            UserBar findbar = bar.ContainsUser(jid);
                            if (findbar != null)
                            {
                                userbar = findbar;
                                break;
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }

            return userbar;
        }

        // 查找在线人排在前面的排序
        public void SearchBy(Jid jid)
        {
            // Only the first friend group that holds jid is re-sorted; the request group is never
            // sorted here.
            Util.Log("根据jid查找需要排序的队列=" + jid);
            lock (lockObject2)
            {
                try
                {
                    foreach (string keyvalue in groupDict.Keys)
                    {

                        if (!keyvalue.Equals(subscribegroup))//此处判断不是工作组，因为工作组里面的用户还没有成为好友
                        {

                            GroupBar bar = groupDict[keyvalue];
                            UserBar findbar = bar.ContainsUser(jid);
                            if (findbar != null)
                            {
                                OrderBy(bar);
                                break;
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Rebuilds the section's collection in place: online bars (IsOnline "0") first, then bars
        /// with "1" or null, each part ordered by NickName, with note and picture refreshed as each
        /// bar is re-added. For example, C and A online, B with "1" and D with null give A, C, B,
        /// D. The GroupBar it returns is the one it was given.
        /// </summary>
        private GroupBar OrderBy(GroupBar bar)
        {
            Util.Log("用户在线和离线排序" + bar.GroupName);

            GroupBar group = null;

            // The bars are copied first because the collection is cleared before they are
            // re-added.
            List<UserBar> list = new List<UserBar>();
            foreach (UserBar ob in bar.UserBarCollection)
                list.Add(ob);
            bar.UserBarCollection.Clear();

            List<UserBar> onlineList = new List<UserBar>();
            // FindAll keeps the original order, but the orderby below replaces it with nickname
            // order.
            onlineList.AddRange(list.FindAll(p => p.UserInfo.IsOnline == "0"));

            //如果集合里存在状态为在线的用户则先将状态为在线的用户排序。
            var onlineQuery = from p in onlineList
                          orderby p.UserInfo.NickName
                          select p;

            foreach (UserBar ob1 in onlineQuery)
            {
                Util.Log("在线的用户排序：" + ob1.UserInfo.NickName);
                //备注名的刷新
                ob1.Notes.Text = ob1.UserInfo.Note;
                if (ob1.UserInfo.Note == "")
                {
                    ob1.toolp.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    ob1.qianmin.Text = ob1.UserInfo.Note;
                    ob1.toolp.Visibility = System.Windows.Visibility.Visible;
                }
                //头像的刷新
                if (ob1.UserInfo.Pictu != "" && ob1.UserInfo.Pictu != null)
                {
                    // Online bars show the stored picture unchanged; bars with no picture get the
                    // online icon.
                    ob1.ima.Source = ChangeBitmapToImageSource(GetImageFromBase64(ob1.UserInfo.Pictu));

                }
                else
                {
                    Uri uri = new Uri("pack://application:,,,/KChat;component/Image/online.png", UriKind.RelativeOrAbsolute);
                    ob1.ima.Source = new BitmapImage(uri);
                }
                bar.UserBarCollection.Add(ob1);
            }


            List<UserBar> offlineList = new List<UserBar>();
            // Bars with "1" and with null go into one list before sorting, so they are mixed
            // together by nickname, not grouped by value.
            offlineList.AddRange(list.FindAll(p => p.UserInfo.IsOnline == "1"));

            offlineList.AddRange(list.FindAll(p => p.UserInfo.IsOnline == null));

            var offlineQuery = from p in offlineList
                          orderby p.UserInfo.NickName
                          select p;

            foreach (UserBar ob2 in offlineQuery)
            {
                Util.Log("离线的用户排序：" + ob2.UserInfo.NickName);
                //备注名的刷新
                ob2.Notes.Text = ob2.UserInfo.Note;
                if (ob2.UserInfo.Note == "")
                {
                    ob2.toolp.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    ob2.qianmin.Text = ob2.UserInfo.Note;
                    ob2.toolp.Visibility = System.Windows.Visibility.Visible;
                }
                //头像的刷新
                if (ob2.UserInfo.Pictu != "" && ob2.UserInfo.Pictu != null)
                {
                    // Offline bars with a picture pass it through kChat.ToGray before display;
                    // bars without one get the offline icon.
                    System.Drawing.Bitmap bitmap = GetImageFromBase64(ob2.UserInfo.Pictu);
                    //将头像转为灰度图。1为彩色，2为灰度
                    ob2.ima.Source = ChangeBitmapToImageSource(kChat.ToGray(bitmap, 1));
                }
                else
                {
                    Uri uri = new Uri("pack://application:,,,/KChat;component/Image/offline.png", UriKind.RelativeOrAbsolute);
                    ob2.ima.Source = new BitmapImage(uri);
                }
                bar.UserBarCollection.Add(ob2);
            }

            group = bar;

            return group;
        }

        private UserBar GetFromMyReqList(Jid jid)
        {
            Util.Log("jid=" + jid);
            UserBar userbar = null;
            lock (lockObject2)
            {
                try
                {
                    foreach (string keyvalue in groupDict.Keys)
                    {
                        if (keyvalue.Equals(subscribegroup))
                        {
                            GroupBar bar = groupDict[keyvalue];
                            UserBar findbar = bar.ContainsUser(jid);
                            if (findbar != null && findbar.Type == -1)
                            {
                                userbar = findbar;
                                break;
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }

            return userbar;
        }

        /// <summary>
        /// Counterpart for Type 1, a request sent to me; a Type -1 bar for the same JID is not
        /// returned.
        /// </summary>
        private UserBar GetFromReqMeList(Jid jid)
        {
            Util.Log("jid=" + jid);
            UserBar userbar = null;
            lock (lockObject2)
            {
                try
                {
                    foreach (string keyvalue in groupDict.Keys)
                    {
                        if (keyvalue.Equals(subscribegroup))
                        {
                            GroupBar bar = groupDict[keyvalue];
                            UserBar findbar = bar.ContainsUser(jid);
                            if (findbar != null && findbar.Type == 1)
                            {
                                userbar = findbar;
                                break;
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }

            return userbar;
        }
        #endregion
        #region 从不同集合中搜索并删除



        /// <summary>
        /// 从好友列表中删除
        /// </summary>
        /// <param name="jid"></param>
        private void RemoveFromFriendList(Jid jid)
        {
            // Removes jid from the first friend group that holds it; the section stays on screen
            // even if it becomes empty.
            Util.Log("jid=" + jid);
            lock (lockObject2)
            {
                try
                {
                    foreach (string keyvalue in groupDict.Keys)
                    {
                        if (!keyvalue.Equals(subscribegroup))//此处判断不是工作组，因为工作组里面的用户还没有成为好友
                        {
                            GroupBar bar = groupDict[keyvalue];
                            if (bar.ContainsUser(jid) != null)
                            {
                                bar.RemoveUser(jid);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// 从集合中删除的是自己未确认的状态，也就是自己的状态为未确认----添加好友区域移除
        /// </summary>
        public void RemoveFromMyReqList(Jid jid)
        {
            // Removes only a Type -1 request bar; a Type 1 bar for the same JID stays in place.
            Util.Log("jid=" + jid);
            lock (lockObject2)
            {
                try
                {
                    foreach (string keyvalue in groupDict.Keys)
                    {
                        if (keyvalue.Equals(subscribegroup))
                        {
                            GroupBar bar = groupDict[keyvalue];
                            UserBar findbar = bar.ContainsUser(jid);
                            if (findbar != null && findbar.Type == -1)
                            {
                                bar.RemoveUser(jid);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }
        }

        private void RemoveFromReqMeList(Jid jid)
        {
            Util.Log("jid=" + jid);
            lock (lockObject2)
            {
                try
                {
                    foreach (string keyvalue in groupDict.Keys)
                    {
                        if (keyvalue.Equals(subscribegroup))
                        {
                            GroupBar bar = groupDict[keyvalue];
                            UserBar findbar = bar.ContainsUser(jid);
                            //此处判断是为了只移除userbar.Type == 1的，如果不判断可能会移除已经加入列表的
                            if (findbar != null && findbar.Type == 1)
                            {
                                bar.RemoveUser(jid);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }
        }
        #endregion

        /// <summary>
        /// 移除好友
        /// 
        /// 因为需求变化，用户需要确认，略微改动添加好友的流程
        /// </summary>
        /// <param name="item"></param>
        private TreeViewItem RemoveRoster(RosterItem item)

        {
            // A null item is ignored. Otherwise jid is taken out of the friend groups and both
            // request kinds, and search results are left as they are.
            if (item == null)
                return null;
            Util.Log("item=" + item);
            Jid jid = item.Jid;
            TreeViewItem tvi = null;
            lock (lockObject2)
            {
                try
                {
                    //最终的判断用户所在集合的判断方法
                    //所有集合都不包含touser
                    RemoveFromFriendList(jid);
                    // Each remove helper takes lockObject2 again, which the re-entrant lock allows
                    // on this thread.
                    RemoveFromMyReqList(jid);
                    RemoveFromReqMeList(jid);

                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                    tvi = null;
                }
            }
            return tvi;
        }


        /// <summary>
        /// 删除搜索到的好友
        /// </summary>
        /// <param name="item"></param>
        private void RemoveFromStackPanel(RosterItem item)
        {
            // Removes every search result whose JID matches the item, under lockObject.
            if (item == null)
            {
                return;
            }
            lock (lockObject)
            {
                try
                {
                    // After RemoveAt the index steps back, so the bar that shifts into slot i is
                    // checked too.
                    for (int i = 0; i < friendAdd.Children.Count; i++)
                    {
                        UserAddBar bar = friendAdd.Children[i] as UserAddBar;
                        if (bar != null && bar.UserInfo.Jid.Equals(item.Jid))
                        {
                            friendAdd.Children.RemoveAt(i);
                            i--;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }
        }

        #region  

        /// <summary>
        /// 删除好友
        /// </summary>
        /// <param name="jid"></param>
        public void DeleteFriend(Jid jid)
        {
            // Only asks the server to drop the roster entry. The bar goes away when the resulting
            // remove push arrives through RosterItemNotify.
            connection.RosterManager.RemoveRosterItem(jid);
        }

        /// <summary>
        /// 拒绝对方的请求
        /// </summary>
        /// <param name="jid"></param>
        public void DenyReq(Jid jid)
        {
            PresenceManager prm = new PresenceManager(connection);
            // The server sends no roster push for a request that was only pending, so the
            // request bar is removed here.
            prm.RefuseSubscriptionRequest(jid);
            RemoveFromReqMeList(jid);
        }

        /// <summary>
        /// 将好友加入到指定的组中
        /// </summary>
        /// <param name="groupname"></param>
        /// <param name="userBar"></param>
        private void AddToGroup(string groupname, UserBar userBar)
        {
            // Null bars, and bars whose info has no JID, are ignored.
            if (userBar == null)
            {
                return;
            }
            Jid jid = userBar.UserInfo.Jid;
            if (jid == null)
            {
                return;
            }
            lock (lockObject2)
            {
                GroupBar groupbar;
                Util.Log("groupname=" + groupname + " userBar=" + userBar.UserInfo.Jid);

                //得到groupname对应的集合
                groupbar = null;
                // A group name seen for the first time gets a new section, appended below the
                // existing ones and registered in groupDict; later calls reuse that section.
                if (!groupDict.ContainsKey(groupname))
                {
                    groupbar = new GroupBar(groupname);
                    friendsPane.Children.Add(groupbar);
                    groupDict.Add(groupname, groupbar);
                }
                else
                {
                    groupbar = groupDict[groupname];
                }

                //增加新的userbar

                if (userBar != null)
                {
                    // The same UserBar object can move between sections: the handlers remove it
                    // from one section and then pass it here again.
                    groupbar.AddUserBar(userBar);
                }
            }
        }

        /// <summary>
        /// Picks a friend bar's picture by presence. IsOnline "0" shows the picture in colour, or
        /// the online icon if there is none; any other value, null included, runs the picture
        /// through kChat.ToGray or shows the offline icon.
        /// </summary>
        private void showPic(UserBar userbar)
        {
            //在线显示正常图片
            if (userbar.UserInfo.IsOnline == "0")//指在线的有头像的，需要转换成string类型
            {
                if (userbar.UserInfo.Pictu != "")
                {
                    System.Drawing.Bitmap bitmap = GetImageFromBase64(userbar.UserInfo.Pictu);
                    userbar.ima.Source = ChangeBitmapToImageSource(bitmap);

                }
                else
                {
                    Uri uri = new Uri("pack://application:,,,/KChat;component/Image/online.png", UriKind.RelativeOrAbsolute);
                    userbar.ima.Source = new BitmapImage(uri);
                }
            }//忙碌时与离线都显示灰度
            else
            {
                if (userbar.UserInfo.Pictu != "")
                {
                    System.Drawing.Bitmap bitmap = GetImageFromBase64(userbar.UserInfo.Pictu);
                    //将头像转为灰度图。1为彩色，2为灰度
                    userbar.ima.Source = ChangeBitmapToImageSource(kChat.ToGray(bitmap, 1));
                }
                else
                {
                    Uri uri = new Uri("pack://application:,,,/KChat;component/Image/offline.png", UriKind.RelativeOrAbsolute);
                    userbar.ima.Source = new BitmapImage(uri);
                }
            }
        }

        private void AddRosterTo_MyReqList(RosterItem item)
        {
            if (item == null) return;
            Util.Log("item=" + item.ToString());
            Jid jid = item.Jid;

            lock (lockObject2)
            {
                try
                {
                    //需要添加的话这个变量为True
                    bool bNeedAdd = true;
                    //判断用户此时所在的集合
                    UserBar userbar = GetFromFriendList(jid);
                    if (userbar != null)
                    {
                        Util.Log("已经在好友列表中了,啥也不做");
                        bNeedAdd = false;
                    }
                    else
                    {
                        userbar = GetFromMyReqList(jid);
                        if (userbar != null)
                        {
                            Util.Log("已经在请求加对方为好友的列表中了,啥也不做");
                            bNeedAdd = false;
                            // The bar stays where it is, but its info is replaced with a fresh
                            // UserInfo from UserManager.
                            userbar.UserInfo = UserManager.CreateNewUserInfo(jid);
                        }
                        else
                        {
                            userbar = GetFromReqMeList(jid);
                            if (userbar != null)
                            {
                                //如果有此用户存在于其他列表中则强制移除该用户
                                Util.Log("已经在对方发起的请求的列表中了,删除之");
                                RemoveFromReqMeList(jid);
                            }
                        }
                    }

                    //为我发起的加对方为好友的请求做相应处理
                    if (bNeedAdd)
                    {
                        if (userbar == null)
                        {
                            userbar = new UserBar();
                            userbar.UserInfo = UserManager.CreateNewUserInfo(jid);
                            Util.Log("userbar.UserInfo=" + userbar.UserInfo.ToString());
                        }
                        //值为-1表示我发送的需要加对方为好友的请求。
                        userbar.Type = -1;

                        Util.Log("bCanAdd=" + bNeedAdd);
                        AddToGroup(subscribegroup, userbar);//将非好友加入到我的自定义组中
                    }
                    // Whichever branch ran, search results for this JID are removed.
                    RemoveFromStackPanel(item);
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// 将item对应的用户添加至指定组，被确认的情况
        /// 主动发出请求的两种方式，只在被确认的情况下使用
        /// 
        /// 方式1，发出请求确认
        /// connection.RosterManager.AddRosterItem(jid);
        /// 
        /// 方式2，发出同步请求，再发送请求确认
        /// PresenceManager pm = new PresenceManager(connection);
        /// pm.Subscribe(jid);
        /// </summary>
        /// <param name="item"></param>
        private void AddRosterTo_NewFriend(RosterItem item)
        {

            Util.Log("增加一个新的好友到好友列表" + item.Jid);

            if (item == null) return;
            Util.Log("item=" + item.ToString());
            Jid jid = item.Jid;
            lock (lockObject2)
            {
                try
                {
                    //需要添加的话这个变量为True
                    bool bNeedAdd = true;
                    // Checked in order: my request, then a request to me, then an existing friend,
                    // and the first hit decides. A request bar is removed from the request group
                    // and reused as the friend bar, keeping its info; an existing friend only gets
                    // fresh info and is not added again.
                    UserBar userbar = GetFromMyReqList(jid);
                    if (userbar != null)
                    {
                        Util.Log("已经在请求加对方为好友的列表中了,删除之");
                        RemoveFromMyReqList(jid);
                    }
                    else
                    {
                        userbar = GetFromReqMeList(jid);
                        if (userbar != null)
                        {
                            //如果有此用户存在于其他列表中则强制移除该用户
                            Util.Log("已经在对方发起的请求的列表中了,删除之");
                            RemoveFromReqMeList(jid);
                        }
                        else
                        {
                            userbar = GetFromFriendList(jid);
                            if (userbar != null)
                            {
                                Util.Log("已经在好友列表中了,不做任何操作");
                                userbar.UserInfo = UserManager.CreateNewUserInfo(jid);
                                bNeedAdd = false;
                            }
                        }
                    }

                    //增加一个我发起的和对方的双向好友关系
                    if (bNeedAdd)
                    {
                        if (userbar == null)
                        {
                            userbar = new UserBar();
                            userbar.UserInfo = UserManager.CreateNewUserInfo(jid);
                        }

                        Util.Log("bNeedAdd=" + bNeedAdd);
                        string groupname = defaultgroupname;


                        // Only the first roster group of the item is used, so an item that belongs
                        // to several groups appears once, under the first.
                        if (item.GetGroups().Count > 0)
                        {
                            Group gp = (Group)item.GetGroups().Item(0);
                            groupname = gp.Name;
                        }
                        else
                        {
                            groupname = defaultgroupname;
                        }
                        //将好友的类型设置为0标示好友
                        userbar.Type = 0;


                        //添加“小秘”到指定组
                        if (userbar.UserInfo.Username.Equals("1"))
                        {
                            // For this contact the group is replaced, and the bar is shown as
                            // online with Tag and IsOnline set to "0" and its context menu hidden,
                            // whatever its real presence. Picture conversion here goes through
                            // kChat.myPanel instead of this panel's own helpers.
                            groupname = XiaoMiGroupName;
                            Util.Log("添加小秘到组" + groupname + "中");

                            if (userbar != null)
                            {
                                //备注名的刷新
                                userbar.Notes.Text = userbar.UserInfo.Note;
                                if (userbar.UserInfo.Note == "")
                                {
                                    userbar.toolp.Visibility = System.Windows.Visibility.Hidden;
                                }
                                else
                                {
                                    userbar.qianmin.Text = userbar.UserInfo.Note;
                                    userbar.toolp.Visibility = System.Windows.Visibility.Visible;
                                }
                                //头像的刷新
                                if (userbar.UserInfo.Pictu != "")
                                {
                                    userbar.ima.Source = kChat.myPanel.ChangeBitmapToImageSource(kChat.myPanel.GetImageFromBase64(userbar.UserInfo.Pictu));

                                }
                                else
                                {
                                    Uri uri = new Uri("pack://application:,,,/KChat;component/Image/online.png", UriKind.RelativeOrAbsolute);
                                    userbar.ima.Source = new BitmapImage(uri);
                                }

                                //添加“小秘”状态设置为online,并且不弹出右键
                                userbar.ButtonName.Tag = "0";
                                userbar.UserInfo.IsOnline = "0";
                                userbar.contextmenu.Visibility = Visibility.Collapsed;
                            }
                        }


                        Util.Log("将好友加入到指定的组 组名 " + groupname + ":好友" + userbar.UserInfo.Jid + userbar.UserInfo.NickName);

                        // Type is already 0 at this point, so once the bar is added,
                        // GetFromFriendList finds it in this group.
                        AddToGroup(groupname, userbar);

                        //遍历查找搜索到的好友集合，将friend属性设置为ture
                        lock (lockObject)
                        {
                            // Marks the matching search result as a friend; only the first match
                            // is updated.
                            foreach (UserAddBar findbar in friendAdd.Children)
                            {
                                if (findbar.UserInfo.Jid.Equals(jid))
                                {
                                    findbar.UserInfo.IsFriend = true;
                                    break;
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// 将请求我加对方为好友的请求，被好友列表中删除的用户，添加手动至请求我为好友的组中。不需要通过花名册中得到的信息。
        /// </summary>
        /// <param name="jid"></param>
        public void AddRosterTo_ReqMeList(Jid jid)
        {
            // Public entry for a request sent to me, which takes a JID rather than a roster item.
            // A bar among my requests is removed and reused with Type 1; a bar already among
            // requests to me, or in a friend group, only gets fresh info and nothing is added.
            if (jid == null) return;
            Util.Log("jid=" + jid.ToString());
            lock (lockObject2)
            {
                try
                {
                    //需要添加的话这个变量为True
                    bool bNeedAdd = true;
                    //找到这个Jid对应的UserBar
                    UserBar userbar = GetFromMyReqList(jid);
                    if (userbar != null)
                    {
                        Util.Log("已经在请求加对方为好友的列表中了,删除之");
                        RemoveFromMyReqList(jid);
                    }
                    else
                    {
                        userbar = GetFromReqMeList(jid);
                        if (userbar != null)
                        {
                            Util.Log("已经在请求加我为好友的列表中了,不做任何操作");
                            bNeedAdd = false;
                            userbar.UserInfo = UserManager.CreateNewUserInfo(jid);
                        }
                        else
                        {
                            userbar = GetFromFriendList(jid);
                            if (userbar != null)
                            {
                                Util.Log("已经在好友列表中了,不做任何操作");
                                bNeedAdd = false;
                                userbar.UserInfo = UserManager.CreateNewUserInfo(jid);
                            }
                        }
                    }

                    if (bNeedAdd)
                    {
                        if (userbar == null)
                        {
                            userbar = new UserBar();
                            userbar.UserInfo = UserManager.CreateNewUserInfo(jid);
                        }
                        Util.Log("bNeedAdd=" + bNeedAdd);
                        //将类型设置为1表示我被动的需要加对方为好友。
                        userbar.Type = 1;
                        Util.Log("bCanAdd=" + bNeedAdd);
                        AddToGroup(subscribegroup, userbar);
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }
        }


        /// <summary>
        /// 确认请求，主动发出请求的两种方式，只在被确认的情况下使用
        /// 
        /// 方式1，发出请求确认
        /// connection.RosterManager.AddRosterItem(jid);
        /// 
        /// 方式2，发出同步请求，再发送请求确认
        /// PresenceManager pm = new PresenceManager(connection);
        /// pm.Subscribe(jid);
        /// </summary>
        /// <param name="jid"></param>
        public void ConfirmReq(Jid jid)
        {
            PresenceManager prm = new PresenceManager(connection);
            // Sends the approval presence, then asks for the contact's presence in turn (方式2).
            // The friend bar is added separately, by AddRosterTo_NewFriend.
            prm.ApproveSubscriptionRequest(jid);
            prm.Subscribe(jid);
        }

        #endregion

        #region 响应花名册更改

        /// <summary>
        /// 此状态的值是错误的，因为在好友请求中弹出的菜单选择确认好友的时候返回的item.Subscription是TO而不是BOTH，所以将
        /// 就写了。
        /// FROM + TO = BOTH
        /// NONE+NONE = NONE
        /// NONE+TO = TO
        /// NONE+FROM = FROM
        /// </summary>
        /// <param name="item"></param>
        private void ProcessRoster_NONE_TO(RosterItem item)
        {
            if (item == null)
            {
                return;
            }
            Util.Log("item=" + item.ToString());
            Jid jid = item.Jid;

            //与之前的状态不同，表示User取消与我的好友关系
            bool bPreviousUnsubscribe = false;
            // The flag comes from earlier pushes for this JID, or from AddRoster's unsubscribe
            // branch just before this call. A missing key counts as false.
            if (unsubscribeDict.ContainsKey(jid))
            {
                bPreviousUnsubscribe = unsubscribeDict[jid];
            }

            Util.Log("isPreviousUnsubscribe=" + bPreviousUnsubscribe);
            bool bConfirmReq = false;
            lock (lockObject2)
            {
                try
                {
                    // A flagged contact is taken out of every list. Otherwise the request is
                    // approved at once, with no prompt to the user.
                    if (bPreviousUnsubscribe)
                    {
                        Util.Log("删除好友");
                        RemoveRoster(item);
                    }
                    else
                    {
                        Util.Log("确认添加好友,自动回复添加确认");
                        //自动回复可以添加对方为好友
                        //全都不需要确认了

                        ConfirmReq(item.Jid);

                        bConfirmReq = true;
                    }
                }
                catch (Exception ex)
                {
                    Util.Log("exception:" + ex.Message);
                    Util.Log(ex.StackTrace);
                }
            }
            // The friend bar is added after lockObject2 is released. It is skipped if ConfirmReq
            // threw, because bConfirmReq is then still false.
            if (bConfirmReq)
            {
                AddRosterTo_NewFriend(item);
            }
        }


        private void RemoveRosterReq(RosterItem item)
        {
            if (item == null)
            {
                return;
            }
            // Unlike RemoveFromStackPanel, this loop takes no lockObject.
            for (int i = 0; i < friendAdd.Children.Count; i++)
            {
                UserAddBar bar = friendAdd.Children[i] as UserAddBar;
                if (bar != null && bar.UserInfo.Jid.Equals(item.Jid))
                {
                    friendAdd.Children.RemoveAt(i);
                    i--;
                }
            }
        }
        /// <summary>
        /// 根据的是xep-0147
        /// 
        /// 目前采用的策略是，只要花名册没有的人都是陌生人。在这里就需要发送订阅和取消订阅的包
        /// </summary>
        /// <param name="item"></param>
        private void AddRoster(RosterItem item)
        {
            if (item == null)
            {
                return;
            }
            Util.Log("AddRoster item.jid=" + item.Jid + " item.asktype=" + item.Ask + " item.sub=" + item.Subscription);
            // Everything below runs synchronously on the UI thread, so bars, groupDict and
            // unsubscribeDict are changed from one thread. The else-if chain picks at most one
            // handler, and the unsubscribe check after it is a separate if.
            Application.Current.Dispatcher.Invoke(new Action(delegate
                {
                    //my -> none  other -> none
                    if (item.Ask == AskType.NONE && item.Subscription == SubscriptionType.none)
                    {
                        Util.Log("两个都是NONE,说明双方啥关系也木有....:" + item.Jid + item.Subscription);
                        // Neither side subscribes to the other, so the contact is removed from
                        // every list.
                        RemoveRoster(item);
                    }
                    //my -> subscribe  other -> none
                    else if (item.Ask == AskType.subscribe && item.Subscription == SubscriptionType.none)
                    {
                        Util.Log("我发出的添加对方为好友的请求....:" + item.Jid + item.Subscription);
                        AddRosterTo_MyReqList(item);//自己的状态为未确认，为非好友
                    }
                    //my -> none  other ->both
                    else if (item.Ask == AskType.NONE && item.Subscription == SubscriptionType.both)
                    {//存有好友的我，可能会出现问题，因为remove状态可能超时变成双方彼此为好友的状态，变为双方为好友
                        Util.Log("双方是好友....:" + item.Jid + item.Subscription);
                        // A both push adds or keeps the friend bar, and any request bar for the
                        // JID is taken out first.
                        AddRosterTo_NewFriend(item);
                    }
                    //我->none  他->to
                    else if (item.Ask == AskType.NONE && item.Subscription == SubscriptionType.to)
                    {
                        Util.Log("表示对方加我为好友了,我也要加对方为好友 此处还要判断是否是我把对方删除后得到的NONE/TO....:" + item.Jid + item.Subscription);
                        ProcessRoster_NONE_TO(item);
                    }
                    //my-> none/subscribe other->from
                   else if (item.Ask == AskType.NONE || item.Ask == AskType.subscribe)
                    {
                        // Reached for Ask NONE or subscribe with a subscription that no branch
                        // above matched. Only from adds a friend; the other cases do nothing here.
                        if (item.Subscription == SubscriptionType.from)//这个条件下的两个用户为好友 但是对方已经将我删除，what time we show purple in roster?best? never
                        {
                            AddRosterTo_NewFriend(item);
                        }
                    }
                    //我-new -> unsubscribe  他-none
                    if (item.Ask == AskType.unsubscribe && item.Subscription == SubscriptionType.none)
                    {
                        // The flag is set before ProcessRoster_NONE_TO reads it, so this push
                        // always ends in RemoveRoster.
                        unsubscribeDict[item.Jid] = true;
                        ProcessRoster_NONE_TO(item);
                    }
                    //搜索该用户的vcard
                    SearchNiNameByJid(item);
                    // Runs after the branches above have read unsubscribeDict; only the
                    // unsubscribe/none branch sets the flag itself before reading it. Otherwise the
                    // flag set here affects the next push for this contact.
                    if (item.Ask == AskType.unsubscribe)
                    {
                        if (!unsubscribeDict.ContainsKey(item.Jid))
                        {
                            Util.Log("item.Ask == AskType.unsubscribe 不存在key:" + item.Jid);
                            unsubscribeDict.Add(item.Jid, true);
                        }
                        else
                        {
                            Util.Log("item.Ask == AskType.unsubscribe 添加key:" + item.Jid);
                            unsubscribeDict[item.Jid] = true;
                        }
                    }
                    else
                    {
                        Util.Log("item.Ask != AskType.unsubscribe");
                        if (unsubscribeDict.ContainsKey(item.Jid))
                        {
                            Util.Log("item.Ask != AskType.unsubscribe 存在key:" + item.Jid);
                            unsubscribeDict[item.Jid] = false;
                        }
                    }
                })
                    );
        }

        /// <summary>
        /// Detaches a tree item from its parent item; an item whose parent is not a TreeViewItem is
        /// left as it is.
        /// </summary>
        private void RemoveTreeViewItem(TreeViewItem tvi)
        {
            if (tvi == null)
            {
                return;
            }
            TreeViewItem parent = tvi.Parent as TreeViewItem;
            if (parent != null)
            {
                parent.Items.Remove(tvi);
            }
        }

        #endregion

        private void tbSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Emptying the search box clears the result list at once, under the same lock as every
            // other change to friendAdd.
            if (string.IsNullOrEmpty(tbSearch.Text))
            {
                lock (lockObject)
                {

                    friendAdd.Children.Clear();
                }
            }
        }
    }
}
