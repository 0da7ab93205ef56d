/*
 * Holds the state kept for one chat contact: the XMPP Jid, nickname, note, online text, picture
 * path, message history, offline messages and their counts, and links to related UI controls.
 * Identity comes from the Jid: Username is read from it and Equals compares only Jids.
 * SwitchInfoTo changes only the Jid and leaves all other state in place. Setting IsFriend through
 * its property also notifies an attached UserAddBar.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;

namespace KChat
{
    /// <summary>
    /// 保存当前窗口聊天的内容信息
    /// </summary>
    public class UserInfo
    {
        private UserAddBar userAddBar;

        public UserAddBar UserAddBar
        {
            get { return userAddBar; }
            set { userAddBar = value; }
        }

        private bool isFriend;

        public bool IsFriend
        {
            get
            {
                return isFriend;
            }
            set
            {
                isFriend = value;
                // Setting the property also notifies the search result bar if one is attached;
                // the constructor sets the field directly, so no notification is sent there.
                if (null != userAddBar) { userAddBar.OnPropertyChanged("IsFriend"); }

            }
        }

        private string isOnline;

        public string IsOnline
        {
            get { return isOnline; }
            set { isOnline = value; }
        }

        private string pictu;  //头像放到硬盘上

        public string Pictu
        {
            get { return pictu; }
            set { pictu = value; }
        }

        private List<HistoryMsg> historyMsg = new List<HistoryMsg>(); //聊天的历史记录	

        /// <summary>
        /// The getter returns the stored list itself, so callers see the entries AddMessage adds
        /// and can change the list directly.
        /// </summary>
        public List<HistoryMsg> HistoryMsg
        {
            get { return historyMsg; }
        }

        public  List<agsXMPP.protocol.client.Message> offLineMessages = new List<agsXMPP.protocol.client.Message>();   //Offline messages

        public string Username
        {
            // Reads the user part of the current Jid, so its value changes after SwitchInfoTo.
            get { return jid.User; }
        }

        private agsXMPP.Jid jid;

        public agsXMPP.Jid Jid
        {
            get { return jid; }
            set { jid = value; }
        }

        private string nickName;

        public string NickName
        {
            get { return nickName; }
            set { nickName = value; }
        }

        private string note;

        public string Note
        {
            get { return note; }
            set { note = value; }
        }

        public int localOffLineMessagesCount = 0;//本地数据库离线消息数
        public int serverOffLineMessagesCount = 0;//服务器离线消息数

        public static DateTime GetTimeStamp(agsXMPP.protocol.client.Message msg) //获得消息的时间戳
        {
            // This first value is what the method returns if reading the delay element throws.
            DateTime time = DateTime.Now;

            try
            {
                agsXMPP.protocol.x.Delay delay = msg.XDelay;
                // A message that carries an XDelay element returns that element's stamp; any other
                // message returns the current time.
                if (null != delay)
                {
                    time = delay.Stamp;
                }
                else
                {
                    time = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                BrarozaCommon.Util.Log("exception:" + ex.Message);
                BrarozaCommon.Util.Log(ex.StackTrace);
            }

            return time;
        }

        private UserLogo userLogo;

        public UserLogo UserLogo
        {
            get { return userLogo; }
            set { userLogo = value; }
        }

        //构造函数
        public UserInfo(agsXMPP.Jid aJid)
        {
            jid = aJid;
            userLogo = null;
            userAddBar = null;
            isFriend = false;
        }

        /// <summary>
        /// 重新对微聊窗口赋新值
        /// </summary>

        public void SwitchInfoTo(agsXMPP.Jid aJid)
        {
            // History, nickname, offline messages and counters all stay. After the switch, Equals,
            // Username and ToString follow the new Jid while the old history remains.
            jid = aJid;
        }

        //rewrite Equals
        public override bool Equals(object obj)
        {
            UserInfo otherObj = obj as UserInfo;

            if (otherObj == null)
            {
                return false;
            }

            // All fields other than the Jid are ignored, so two objects with the same Jid and
            // different nicknames are equal; null or any other type gives false.
            return this.jid.Equals(otherObj.jid);
        }

        public override string ToString()
        {
            string str = "";
            // For example, Jid a@host with nickname Bob gives "[a@host][Bob]"; a null nickname
            // gives "[a@host][]".
            str += "[" + this.Jid.ToString() + "][" + this.nickName + "]";

            return str;
        }

        public void AddMessage(agsXMPP.Jid senderJid, string msg, DateTime senderTime)
        {
            BrarozaCommon.Util.Log("this=" + jid.ToString());
            BrarozaCommon.Util.Log("senderjid=" + senderJid.ToString() + " msg=" + msg);
            // Messages are appended in call order and are not sorted by senderTime.
            historyMsg.Add(new HistoryMsg(senderJid, msg, senderTime));
        }


    }
}
