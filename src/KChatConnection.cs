/*
 * Wraps the agsXMPP client connection with a login step and a plain chat send. The constructor
 * stores the newest instance in the static instance field. LogIn fills in the server, account and
 * connection options, then calls Open, and SayTo sends one chat message to a Jid.
 */
using System;
using System.Net.Sockets;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows;
using BrarozaCommon;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.iq.vcard;

namespace KChat
{
    public class KChatConnection : agsXMPP.XmppClientConnection
    {
        public static KChatConnection instance;
        /// <summary>
        /// Nothing in this class sets this to true; it changes only through IsLogIn, and LogIn
        /// checks it to close an existing session first.
        /// </summary>
        private bool isLogIn;
        public bool IsLogIn
        {
            get { return isLogIn; }
            set { isLogIn = value; }
        }

        public KChatConnection(string aRealip = null)
            : base(aRealip)
        {
            instance = this;
            isLogIn = false;
        }

        /// <summary>
        /// 登陆
        /// </summary>
        internal void LogIn(string ip, int port, string username, string password)
        {
            if (isLogIn)
            {
                Close();
            }

            Server = ip;
            Username = username;
            Password = password;
            Resource = "KCHAT";
            Priority = 10;
            Port = port;
            UseSSL = false;
            AutoResolveConnectServer = true;
            UseStartTLS = true;
            RegisterAccount = false;
            // The password is left out of the log line.
            BrarozaCommon.Util.Log("username=" + username + " server=" + Server + " port=" + port);

            //开始连接服务器
            this.Open();
        }

        internal void SayTo(Jid jid, string text)
        {
            Message message = new Message();
            message.Type = agsXMPP.protocol.client.MessageType.chat;
            message.To = jid;
            message.Body = text;
            this.Send(message);
         }
    }
}
