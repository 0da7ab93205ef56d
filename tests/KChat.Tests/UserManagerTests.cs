using System.Runtime.CompilerServices;
using agsXMPP;
using Xunit;

namespace KChat.Tests
{
    /// <summary>
    /// UserManager is one static register; these tests share it, so they run one at a time.
    /// </summary>
    [Collection("UserManager")]
    public class UserManagerTests
    {
        /// <summary>
        /// UserInfo's constructor stores into fields of WPF control types, which .NET cannot
        /// compile here, so the entries are made without it.
        /// </summary>
        static UserInfo Entry(string jid)
        {
            UserInfo userInfo = (UserInfo)RuntimeHelpers.GetUninitializedObject(typeof(UserInfo));
            userInfo.Jid = new Jid(jid);
            return userInfo;
        }

        [Fact]
        public void OneEntryPerBareJid_AcrossResources()
        {
            UserManager.Clear();
            UserInfo carol = Entry("carol@127.0.0.1/KCHAT");
            UserManager.AddKeyValue(carol.Jid, carol);

            Assert.Same(carol, UserManager.CreateNewUserInfo(new Jid("carol@127.0.0.1/other")));
            Assert.Same(carol, UserManager.GetUserInfo(new Jid("carol", "127.0.0.1", null)));
            Assert.True(UserManager.ContainsUser(new Jid("carol@127.0.0.1/phone")));
        }

        [Fact]
        public void AddKeyValueReplaces_AndRemoveKeyForgets()
        {
            UserManager.Clear();
            UserInfo first = Entry("dave@127.0.0.1");
            UserInfo second = Entry("dave@127.0.0.1");
            UserManager.AddKeyValue(first.Jid, first);

            UserManager.AddKeyValue(new Jid("dave@127.0.0.1/KCHAT"), second);
            Assert.Same(second, UserManager.GetUserInfo(first.Jid));

            UserManager.RemoveKey(new Jid("dave@127.0.0.1/phone"));
            Assert.Null(UserManager.GetUserInfo(first.Jid));
            Assert.False(UserManager.ContainsUser(first.Jid));
        }

        [Fact]
        public void GetOffLineMessageCount_IsZeroForNullAndForAnUnknownContact()
        {
            UserManager.Clear();
            Assert.Equal(0, UserManager.GetOffLineMessageCount(null));
            Assert.Equal(0, UserManager.GetOffLineMessageCount(Entry("erin@127.0.0.1")));
            Assert.Null(UserManager.GetUserInfo(null));
        }
    }
}
