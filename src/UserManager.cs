/*
 * Keeps one process-wide table of UserInfo objects keyed by the bare JID string, so every resource
 * of one account shares a single entry: "a@host/phone" and "a@host/pc" both map to "a@host". Every
 * read and write of the table happens inside a lock on the same object, so callers on different
 * threads see a consistent table. Entries are created lazily by CreateNewUserInfo or
 * AddOfflineMessage, replaced by AddKeyValue, and dropped by RemoveKey or Clear.
 */
using System;
using System.Collections.Generic;
using agsXMPP;
using agsXMPP.protocol.client;
using BrarozaCommon;

namespace KChat
{
    /// <summary> 用户管理类，用于维护一个全局的Uer-UserInfo 字典
    /// </summary>
    public class UserManager
    {
        /// <summary>
        /// Keys are Jid.Bare strings, never full JIDs with a resource.
        /// </summary>
        private static Dictionary<string, UserInfo> userInfoDict = new Dictionary<string, UserInfo>();

        /// <summary>
        /// The single guard for userInfoDict; any new member touching the table must lock on it
        /// too.
        /// </summary>
        private static Object lockObject = new object();

        /// <summary>
        /// 清空用户管理类
        /// </summary>
        public static void Clear()
        {
            lock (lockObject)
            {
                userInfoDict.Clear();
            }
        }

        /// <summary>
        /// 是否包含用户
        /// </summary>
        /// <param name="jid">用户JID</param>
        /// <returns>用户是否存在，存在则返回以true，否则返回false</returns>
        public static bool ContainsUser(Jid jid)
        {
            bool tExist = false;
            lock (lockObject)
            {
                // Matches on the bare part only, so a JID with any resource is found if its
                // account is registered.
                tExist = userInfoDict.ContainsKey(jid.Bare);
            }

            return tExist;
        }

        /// <summary> 获取用户信息
        /// </summary>
        /// <param name="jid">jid</param>
        /// <returns>用户信息UserInfo</returns>
        public static UserInfo GetUserInfo(Jid jid)
        {
            // A null JID yields null instead of throwing; an unknown JID also yields null, and no
            // entry is created here.
            if (jid ==null)
            {
                return null;
            }

            Util.Log("Jid=" + jid.ToString());
            
            UserInfo tUserInfo = null;

            lock (lockObject)
            {
                if (userInfoDict.ContainsKey(jid.Bare))
                {
                    Util.Log("userinfodict中已经存在了jid=" + jid.ToString());
                    tUserInfo = userInfoDict[jid.Bare];
                }
            }

            return tUserInfo;
        }

        /// <summary> 创建一个新用户信息UserInfo
        /// </summary>
        /// <param name="jid">jid</param>
        /// <returns>用户信息UserInfo</returns>
        public static UserInfo CreateNewUserInfo(Jid jid)
        {
            UserInfo tUserInfo = null;
            lock (lockObject)
            {
                // Get-or-create: an existing entry is returned unchanged, so repeated calls for
                // one account all get the same object.
                if (userInfoDict.ContainsKey(jid.Bare))
                {
                    tUserInfo = userInfoDict[jid.Bare];
                }
                else 
                {
                    tUserInfo = new UserInfo(jid);
                    userInfoDict.Add(jid.Bare, tUserInfo);
                }
            }
            return tUserInfo;
        }


        /// <summary>
        /// 删除一个用户
        /// </summary>
        /// <param name="jid">用户jid</param>
        public static void RemoveKey(Jid jid)
        {
            lock (lockObject)
            {
                // Checking first makes removing an unknown JID a silent no-op.
                if (userInfoDict.ContainsKey(jid.Bare))
                {
                    userInfoDict.Remove(jid.Bare);
                }
            }
        }

        /// <summary>
        /// 添加一个用户UserInfo到字典中<para/>
        /// 已存在则会覆盖
        /// </summary>
        /// <param name="jid">用户jid</param>
        /// <param Name="userInfo">用户UserInfo</param >
        public static void AddKeyValue(Jid jid, UserInfo userInfo)
        {
            lock (lockObject)
            {
                // Overwrites any existing entry for the account; callers holding the old object
                // keep it, but lookups return the new one.
                if (userInfoDict.ContainsKey(jid.Bare))
                {
                    userInfoDict[jid.Bare] = userInfo;
                }
                else
                {
                    userInfoDict.Add(jid.Bare, userInfo);
                }
            }
        }
        public static int GetOffLineMessageCount(UserInfo userInfo)
        {
            if (userInfo == null)
            {
                return 0;
            }
            int offCount = 0;
            lock (lockObject)
            {
                // Counts the messages of the stored entry for that account, which may be a
                // different object from the one passed in if it was replaced; an unregistered user
                // gives 0.
                if (userInfoDict.ContainsKey(userInfo.Jid.Bare))
                {
                    offCount = userInfoDict[userInfo.Jid.Bare].offLineMessages.Count;
                }
            }
            return offCount;
        }

        /// <summary>
        /// 增加离线消息
        /// </summary>
        /// <param Name="msg">离线消息</param >
        public static UserInfo AddOfflineMessage(Message msg)
        {
            if (msg == null)
            {
                return null;
            }
            // Messages are filed under the sender's account, creating an entry for an unknown
            // sender.
            Jid jid = msg.From;
            UserInfo userInfo = null; 
            lock (lockObject)
            {
                if (userInfoDict.ContainsKey(jid.Bare))
                {
                    userInfo = userInfoDict[jid.Bare];
                }
                else
                {
                    userInfo = new UserInfo(jid);
                    userInfoDict.Add(jid.Bare, userInfo);
                }

                if (userInfo != null)
                {
                    // The counter and the list are updated together under the lock, so both grow
                    // by one per message.
                    userInfo.localOffLineMessagesCount++;
                    userInfo.offLineMessages.Add(msg);
                    if (userInfo.UserLogo != null)
                    {
                        // Runs while the lock is still held, so this call must not call back into
                        // UserManager from another thread that would wait on the lock.
                        userInfo.UserLogo.InvalidateOfflineMsgCount();
                    }
                }
            }
            return userInfo;
        }
    }
}
