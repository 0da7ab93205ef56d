/*
 * Connects the chat window to the host plugin framework: the host gets the window from
 * GetPluginUserControl and drives it with numeric notifications. Notify handles login (code 1) and
 * logout (code 2), and after logout clears the panels and shows the offline state. NotifySpecific
 * handles add-friend (1) and open-chat (2) requests for a user id; while the connection is not
 * logged in, it queues the action as a delegate plus Jid pair instead of running it.
 * GetPluginUserControl and NotifySpecific create the single shared KChatMainWnd on first need, and
 * Notify and its helpers skip the window while it is still null.
 */
using System;
using System.Text;
using System.IO.IsolatedStorage;
using System.IO;
using System.Windows.Threading;
using System.Diagnostics;
using agsXMPP;
using KChat;
using plc;
using System.Windows;
using System.Windows.Controls;

namespace KChat
{
    /// <summary>
    /// Plugin for registation to the PLC
    /// </summary>
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// The one window instance that every member works on; it stays null until
        /// GetPluginUserControl or NotifySpecific creates it.
        /// </summary>
        protected KChatMainWnd singleInstance;
        public Plugin()
            : base()
        {
            singleInstance = null;
        }

        /// <summary>
        /// Implements of the abstract of Baseplugin.
        /// </summary>
        /// <returns></returns>
        public override PluginUC GetPluginUserControl()
        {
            // Lazy creation, so repeated calls return the same window.
            if (singleInstance == null)
            {
                singleInstance = new KChatMainWnd();
            }
            return singleInstance;
        }

        /// <summary>
        /// Implements the notify of the abstract of Baseplugin.
        /// </summary>
        /// <param name="typeVal"></param>
        /// <param name="paramArray"></param>
        public override void Notify(int typeVal, object[] paramArray)
        {
            if (typeVal == 1)
            {
                string userName = paramArray[0] as string;
                // The direct cast throws InvalidCastException if the second element is not a bool,
                // and the exception is not caught here.
                bool guest = (bool)paramArray[1];
                UserLogin(userName, guest);
                return;
            }
            else if (typeVal == 2)
            {
                string userName = paramArray[0] as string;
                UserLogout(userName);
                // Logout is forwarded first; the UI reset below runs only once a window exists.
                if (singleInstance == null)
                    return;
                singleInstance.FriendPanel.Clear();
                singleInstance.chatPanel.Clear();
                singleInstance.myPanel.Clear();
                singleInstance.mess.Content = "";
                singleInstance.chatPanel.messageListCount = 0;
                singleInstance.ellipse.Visibility = Visibility.Hidden;
                singleInstance.mess.Visibility = Visibility.Hidden;
                singleInstance.Light.Content = "离线";
                Uri uri = new Uri("pack://application:,,,/KChat;component/Image/离线.png", UriKind.RelativeOrAbsolute);
                singleInstance.light.Source = new System.Windows.Media.Imaging.BitmapImage(uri);
            }

        }

        private void UserLogout(string username)
        {
            try
            {
                if (singleInstance != null)
                {
                    singleInstance.Logout(username);
                }
            }
            catch (Exception exc)
            {
                System.Console.WriteLine("exception:" + exc.Message);
                System.Console.WriteLine(exc.StackTrace);
            }
        }

        private void UserLogin(string name, bool isGuest)
        {
            if (isGuest)
            {
                try
                {
                    if (singleInstance != null)
                        singleInstance.LoginAsGuest();
                }
                catch (Exception exc)
                {
                    System.Console.WriteLine("exception:" + exc.Message);
                    System.Console.WriteLine(exc.StackTrace);
                }
                return;
            }

            string uname = name;
            // The password is the token from API.GetToken, fetched outside the try block, so an
            // exception it throws is not caught here.
            string upasswd = GetPwd();

            try
            {
                // A non-guest login under the literal name "guest" is ignored; a null name throws
                // here and lands in the catch below.
                if (!uname.Equals("guest"))
                    if (singleInstance != null)
                        singleInstance.Login(uname, upasswd);
            }
            catch (Exception exc)
            {
                System.Console.WriteLine("exception:" + exc.Message);
                System.Console.WriteLine(exc.StackTrace);
            }

        }

        internal static string GetPwd()
        {
            return API.GetToken();
        }

        public static string Decrypt(string pToDecrypt, string sKey)
        {
            // Throws FormatException on input that is not valid Base64.
            byte[] inputByteArray = Convert.FromBase64String(pToDecrypt);

            using (System.Security.Cryptography.DESCryptoServiceProvider des = new System.Security.Cryptography.DESCryptoServiceProvider())
            {
                // Forces the key to exactly 8 characters, for example "abc" becomes "abc" plus
                // five spaces and "abcdefghij" becomes "abcdefgh".
                if (sKey.Length < 8) //密钥小于8位进行补位操作
                    sKey = sKey.PadRight(8);
                else if (sKey.Length > 8)//密钥大于8位进行剪切
                    sKey = sKey.Substring(0, 8);

                // ASCII encoding turns each non-ASCII character into '?', so the same 8 bytes
                // serve as both key and IV.
                des.Key = System.Text.Encoding.ASCII.GetBytes(sKey);
                des.IV = System.Text.Encoding.ASCII.GetBytes(sKey);

                MemoryStream ms = new MemoryStream();

                using (System.Security.Cryptography.CryptoStream cs = new System.Security.Cryptography.CryptoStream(ms, des.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    cs.Write(inputByteArray, 0, inputByteArray.Length);
                    // Processes the final block and strips the padding; a wrong key or damaged
                    // data usually raises CryptographicException here.
                    cs.FlushFinalBlock();
                    cs.Close();
                }
                // The decrypted bytes are read as UTF-8 text.
                string str = Encoding.UTF8.GetString(ms.ToArray());
                ms.Close();
                return str;
            }
        }

        public override void NotifySpecific(int typeVal, object[] paramArray)
        {
            if (singleInstance == null)
            {
                singleInstance = new KChatMainWnd();
            }
            // The Jid is built from the third element and the connection's server, with no
            // resource, before typeVal is checked, so every call needs at least three elements.
            Jid jid = new Jid(paramArray[2].ToString(), singleInstance.KchatConnection.Server, null);
            if (typeVal == 1)
            {
                // Holding the lock across the login check and the enqueue keeps them one step for
                // any other code that locks the same object.
                lock (singleInstance.ob)
                {
                    if (!singleInstance.KchatConnection.IsLogIn)
                    {
                        singleInstance.RequestLoginIfNotLogged();
                        // Login is requested, and the add-friend call is kept in the window's
                        // queue with its Jid instead of being run now.
                        Object[] pars = { new KChatMainWnd.MethodDelegate(addfriend), jid };
                        singleInstance.que.Enqueue(pars);
                    }
                    else
                    {
                        addfriend(jid);
                    }
                }
            }
            else if (typeVal == 2)
            {
                ShowPluginWindow();

                // Unlike the add-friend case, no login is requested here; the chat request is only
                // queued on the friend panel.
                lock (singleInstance.FriendPanel.ob)
                {
                    //是否已登录
                    if (!singleInstance.KchatConnection.IsLogIn)
                    {
                        Object[] pars = { new FriendPanel.MethodDelegate(Chatdata), jid };
                        singleInstance.FriendPanel.que.Enqueue(pars);
                    }
                    else
                    {
                        Chatdata(jid);
                    }
                }
            }
        }
        public void Chatdata(Jid jid)
        {
            if (Application.Current != null)
            {
                // Invoke is synchronous, so the caller blocks until the UI thread has run the
                // action; without a current Application nothing happens.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // The latest-button handler is called directly with null sender and args
                    // before the chat is opened.
                    singleInstance.btnLatest_Click(null, null);
                    singleInstance.PrivateChatTo(jid);
                }));
            }
        }
        public void Chatdata(UserInfo user)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    singleInstance.btnLatest_Click(null, null);
                    singleInstance.chatPanel.PrivateChatTo(user);
                }));
            }
        }
        public void addfriend(Jid jid)
        {
            // The contact is added to the roster first and then presence subscription is
            // requested.
            singleInstance.KchatConnection.RosterManager.AddRosterItem(jid);
            singleInstance.KchatConnection.PresenceManager.Subscribe(jid);
        }
    }
}
