/*
 * Signs real accounts into the XMPP server at Servers.XmppIp through KChatConnection and checks
 * what comes back: a live chat message, an offline message with its delay stamp, a second sign-in
 * on one connection, a vCard stored and read back, a user search, and a wrong password. Each test
 * makes one or more Client objects. A Client attaches its handlers, signs in, queues incoming
 * messages and sets Online when the server echoes its own presence. Tests then block on these with
 * the shared Wait limit, so a server that never answers fails an assertion instead of hanging the
 * run.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.search;
using agsXMPP.protocol.iq.vcard;
using agsXMPP.protocol.x.data;
using agsXMPP.Xml.Dom;
using Xunit;

namespace KChat.Tests
{
    /// <summary>
    /// KChatConnection against the XMPP server, joined as KChatMainWnd joins it.
    /// </summary>
    public class ChatTests
    {
        /// <summary>
        /// Limit for every blocking wait in this class, whether on Online, AuthError, a message or
        /// an iq reply.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        /// <summary>A signed-in connection and what it has been sent.</summary>
        sealed class Client : IDisposable
        {
            public readonly KChatConnection Connection = new KChatConnection();
            /// <summary>
            /// Filled by the OnMessage handler and emptied by NextMessage, so a message that
            /// arrives before the test asks for it is kept rather than lost.
            /// </summary>
            public readonly BlockingCollection<Message> Messages = new BlockingCollection<Message>();
            /// <summary>
            /// Set by the presence handler below; SecondLogIn resets it to wait for the next
            /// sign-in.
            /// </summary>
            public readonly ManualResetEventSlim Online = new ManualResetEventSlim();
            public readonly ManualResetEventSlim AuthError = new ManualResetEventSlim();
            /// <summary>
            /// Written only by OnLogin; WrongPassword reads it after AuthError has been set.
            /// </summary>
            public bool LoggedIn;

            public Client(string user, string password)
            {
                // All handlers are attached before LogIn is called at the end of the constructor,
                // so an event raised during sign-in has a listener.
                Connection.OnLogin += sender => LoggedIn = true;
                Connection.OnAuthError += (sender, e) => AuthError.Set();
                Connection.OnMessage += (sender, msg) => Messages.Add(msg);
                // The server echoes this resource's own first presence once it is online.
                Connection.OnPresence += (sender, pres) =>
                {
                    // Presences from other contacts and presences without a from are ignored;
                    // comparing bare JIDs lets the echo match whatever resource the server put on
                    // it.
                    if (pres.From != null && pres.From.Bare == Connection.MyJID.Bare)
                        Online.Set();
                };
                Connection.LogIn(Servers.XmppIp, Servers.XmppPort, user, password);
            }

            public Message NextMessage()
            {
                Message msg;
                // Messages are taken in arrival order; if none comes within Wait, the assertion
                // fails with this text.
                Assert.True(Messages.TryTake(out msg, Wait), "no message arrived");
                return msg;
            }

            public void Dispose()
            {
                // Closing here ends the stream when a using block exits, which the offline test
                // relies on: alice is gone before guest signs in.
                Connection.Close();
            }
        }

        [Fact]
        public void SayTo_ReachesThePeersOnMessage()
        {
            using (Client alice = new Client("alice", "alice-pass"))
            using (Client bob = new Client("bob", "bob-pass"))
            {
                // Both must be online first; bob's message is then expected live, which the null
                // XDelay below checks.
                Assert.True(alice.Online.Wait(Wait) && bob.Online.Wait(Wait), "sign-in did not finish");
                // A null resource gives the bare JID, so the server delivers to bob's signed-in
                // resource.
                alice.Connection.SayTo(new Jid("bob", Servers.XmppIp, null), "你好 bob");

                Message msg = bob.NextMessage();
                Assert.Equal(MessageType.chat, msg.Type);
                Assert.Equal("你好 bob", msg.Body);
                // From carries alice's resource, so only its bare part is compared.
                Assert.Equal("alice@" + Servers.XmppIp, msg.From.Bare);
                Assert.Null(msg.XDelay);
                // With no delay element, GetTimeStamp must give a time within the last minute,
                // which this test takes to mean the time of receipt.
                Assert.InRange(UserInfo.GetTimeStamp(msg), DateTime.Now.AddMinutes(-1), DateTime.Now);
            }
        }

        [Fact]
        public void OfflineMessage_KeepsTheServersDelayStamp()
        {
            using (Client alice = new Client("alice", "alice-pass"))
            {
                Assert.True(alice.Online.Wait(Wait));
                // guest has no open stream here, so the server has to store the message.
                alice.Connection.SayTo(new Jid("guest", Servers.XmppIp, null), "离线消息");
                // Gives the server time to take the message before Dispose closes alice's stream.
                Thread.Sleep(500);
            }
            using (Client guest = new Client("guest", "GUEST_PASSWORD"))
            {
                // No Online wait: the stored message may come as soon as guest signs in, and
                // NextMessage waits up to Wait for it.
                Message msg = guest.NextMessage();
                Assert.Equal("离线消息", msg.Body);
                Assert.NotNull(msg.XDelay);
                // For a delayed message, GetTimeStamp must give the server's stamp; both sides are
                // local time, as Delay.Stamp converts it.
                Assert.Equal(msg.XDelay.Stamp, UserInfo.GetTimeStamp(msg));
            }
        }

        [Fact]
        public void SecondLogIn_ClosesTheFirstStreamAndSignsInAgain()
        {
            using (Client bob = new Client("bob", "bob-pass"))
            {
                Assert.True(bob.Online.Wait(Wait));
                // The test sets the flag itself, so LogIn runs while the connection counts as
                // signed in, the case this test's name describes.
                bob.Connection.IsLogIn = true;
                // Without the reset, the Wait below would succeed at once on the first sign-in's
                // echo.
                bob.Online.Reset();
                bob.Connection.LogIn(Servers.XmppIp, Servers.XmppPort, "bob", "bob-pass");
                Assert.True(bob.Online.Wait(Wait), "the second sign-in did not finish");
            }
        }

        /// <summary>
        /// MyPanel saves the profile as a vCard set with a LABEL child, and MyPanel, ChatPanel and
        /// FriendPanel read nickname and signature back by searching the reply's InnerXml.
        /// </summary>
        [Fact]
        public void VcardSet_ComesBackWithLiteralTagsInInnerXml()
        {
            using (Client alice = new Client("alice", "alice-pass"))
            {
                Assert.True(alice.Online.Wait(Wait));
                VcardIq set = new VcardIq(IqType.set);
                set.Vcard.Nickname = "Alice's 昵称";
                Element label = new Element("LABEL");
                label.Value = "个性签名";
                set.Vcard.AddChild(label);
                // Sent with no callback and not awaited; the get below goes out afterwards on the
                // same stream.
                alice.Connection.IqGrabber.SendIq(set);

                BlockingCollection<IQ> replies = new BlockingCollection<IQ>();
                // The callback hands the reply to this test's thread; the last argument, the
                // callback data, is null.
                alice.Connection.IqGrabber.SendIq(new VcardIq(IqType.get), new IqCB((sender, iq, data) => replies.Add(iq)), null);
                IQ reply;
                Assert.True(replies.TryTake(out reply, Wait), "no vCard reply");
                // The raw InnerXml text is checked, because the panels named above search that
                // text rather than parse the vCard.
                Assert.Contains("<NICKNAME>Alice's 昵称</NICKNAME>", reply.InnerXml);
                Assert.Contains("<LABEL>个性签名</LABEL>", reply.InnerXml);
                // The reply is addressed to the full JID, resource included.
                Assert.Equal(alice.Connection.MyJID, reply.To);
            }
        }

        /// <summary>
        /// The form FriendPanel.RequestSearch sends to search.&lt;server&gt;, and the items
        /// FriendPanel.ShowData reads from the answer.
        /// </summary>
        [Fact]
        public void UserSearch_AnswersWithTheAccountsWhoseNameHoldsTheText()
        {
            using (Client alice = new Client("alice", "alice-pass"))
            {
                Assert.True(alice.Online.Wait(Wait));
                Data xdata = new Data(XDataFormType.submit);
                Field f = new Field(FieldType.Text_Single);
                // One text-single field named search with value "ob"; setting Var after the value
                // makes no difference, since Var is an attribute.
                f.AddValues(new string[] { "ob" });
                f.Var = "search";
                xdata.AddField(f);
                SearchIq search = new SearchIq();
                search.Query.Data = xdata;
                // The search service is addressed as search. followed by the server part of this
                // client's JID.
                search.To = new Jid("search." + alice.Connection.MyJID.Server);
                search.Type = IqType.set;

                BlockingCollection<IQ> replies = new BlockingCollection<IQ>();
                alice.Connection.IqGrabber.SendIq(search, new IqCB((sender, iq, data) => replies.Add(iq)), null);
                IQ reply;
                Assert.True(replies.TryTake(out reply, Wait), "no search reply");
                // Of the accounts these tests use, only bob's name holds "ob", so exactly one item
                // is expected; the reply's query is cast to Search to reach its form.
                Item item = Assert.Single(((Search)reply.Query).Data.GetItems());
                Assert.Equal("bob", item.GetField("Username").GetValue());
                // The jid field must equal bob's bare JID.
                Assert.Equal(new Jid("bob", Servers.XmppIp, null), item.GetField("jid").GetValueJid());
            }
        }

        [Fact]
        public void WrongPassword_RaisesOnAuthErrorAndNoOnLogin()
        {
            using (Client alice = new Client("alice", "wrong"))
            {
                Assert.True(alice.AuthError.Wait(Wait), "no OnAuthError");
                // Only checked once AuthError is set: no OnLogin may have come before the
                // rejection.
                Assert.False(alice.LoggedIn);
            }
        }
    }
}
