/*
 * Runs KBlogManager's microblog requests against the server at Servers.KBlogUrl, and feeds its
 * write callback by hand. Manager builds a manager without running its constructor and fills the
 * private fields through reflection. A request the manager makes is put on its SynQueue as a
 * libcurl Easy. Run takes that request, performs it on the test thread, and then reads the next
 * queue item, the update the reply's parsing queued for the panel. The same queue thus carries
 * requests and panel updates in turn, and each helper expects them in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using BrarozaCommon;
using KChat.Curl;
using Xunit;

namespace KChat.Tests
{
    /// <summary>
    /// KBlogManager's requests over libcurl against the microblog server, and its reply parsing.
    /// </summary>
    public class MicroblogTests
    {
        /// <summary>
        /// Prefixed to the reply built by hand below, as a server reply would start.
        /// </summary>
        const string XmlHead = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";

        /// <summary>
        /// A renamed field makes GetField return null, and SetValue then throws
        /// NullReferenceException, which fails the test at once.
        /// </summary>
        static void Set(KBlogManager manager, string field, object value)
        {
            typeof(KBlogManager).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, value);
        }

        /// <summary>
        /// The constructor starts a thread whose body names IssuePanel, so the manager is made
        /// without it and its fields get what the constructor, the initialisers and
        /// SetUsernameAndPwd give them.
        /// </summary>
        static KBlogManager Manager(string username, string password, out SynQueue<object> queue)
        {
            // No constructor or field initialiser runs, so every field is null or zero until set
            // below; a field the manager needs and this method skips stays null.
            KBlogManager manager = (KBlogManager)RuntimeHelpers.GetUninitializedObject(typeof(KBlogManager));
            queue = new SynQueue<object>();
            // The test keeps this same queue, to take requests off it and read the updates the
            // manager puts on it.
            Set(manager, "msgQueue", queue);
            // sb and decoder are where OnWriteData collects a reply; the decoder keeps the bytes
            // of an unfinished character between calls.
            Set(manager, "sb", new StringBuilder());
            Set(manager, "decoder", Encoding.UTF8.GetDecoder());
            Set(manager, "serverUrl", Servers.KBlogUrl);
            Set(manager, "username", "guest");
            manager.SetUsernameAndPwd(username, password);
            return manager;
        }

        /// <summary>The statuses of the next work item for the panel, as ThreadProc hands them on.</summary>
        static List<Status> NextUpdate(SynQueue<object> queue)
        {
            // Dequeue blocks, so it runs on a task; after 5000 ms without an item the test fails,
            // though that task stays blocked.
            Task<object> dequeue = Task.Run(() => queue.Dequeue());
            Assert.True(dequeue.Wait(5000), "nothing was queued for the panel");
            object operation = dequeue.Result;
            // The item's type is not visible to the test, so its public statusList field is read
            // by reflection.
            return (List<Status>)operation.GetType().GetField("statusList").GetValue(operation);
        }

        /// <summary>Performs the request that was queued, as ThreadProc does, and returns what its reply gave the panel.</summary>
        static List<Status> Run(SynQueue<object> queue)
        {
            // The next item has to be the request; anything else makes this cast throw.
            Easy e = (Easy)queue.Dequeue();
            // Perform runs the transfer; the reply reaches the manager's write callback, which
            // queues the update NextUpdate reads.
            Assert.Equal(CURLcode.CURLE_OK, e.Perform());
            e.Cleanup();
            return NextUpdate(queue);
        }

        [Fact]
        public void Issue_PostsAndThePublicTimelineShowsIt()
        {
            SynQueue<object> queue;
            KBlogManager manager = Manager("alice", "alice-pass", out queue);
            string text = "微博 " + Guid.NewGuid();
            Assert.True(manager.Issue(text));
            // The reply to a post holds just the new status.
            Status posted = Run(queue).Single();
            Assert.Equal(text, posted.Text);
            Assert.Equal("alice", posted.User);

            manager.RequestPublic();
            // The public timeline may hold many statuses, so the posted one is picked out by its
            // Id.
            Status listed = Run(queue).Single(s => s.Id == posted.Id);
            Assert.Equal(text, listed.Text);
            // A status that replies to nothing has an empty Replyid.
            Assert.Equal("", listed.Replyid);
        }

        [Fact]
        public void PingLun_CarriesTheRepliedId()
        {
            SynQueue<object> queue;
            KBlogManager alice = Manager("alice", "alice-pass", out queue);
            Assert.True(alice.Issue("first"));
            Status first = Run(queue).Single();

            // This replaces the queue variable; alice's queue is not read again.
            KBlogManager bob = Manager("bob", "bob-pass", out queue);
            Assert.True(bob.PingLun(first, "评论"));
            Status comment = Run(queue).Single();
            Assert.Equal("评论", comment.Text);
            // Replyid is text, so the first status's numeric Id is compared as a string.
            Assert.Equal(first.Id.ToString(), comment.Replyid);
            Assert.NotEqual(first.Id, comment.Id);
        }

        [Fact]
        public void OnWriteData_JoinsACharacterSplitBetweenChunks()
        {
            SynQueue<object> queue;
            KBlogManager manager = Manager("alice", "alice-pass", out queue);
            string head = XmlHead + "<status xmlns:statusnet=\"http://status.net/schema/api/1/\"><id>7</id><text>";
            byte[] reply = Encoding.UTF8.GetBytes(head + "中文微博</text></status>\n");
            // One byte past the head: '中' takes three bytes in UTF-8, so the first chunk ends
            // inside it and the second starts with its last two bytes.
            int split = Encoding.UTF8.GetByteCount(head) + 1;
            // Each call passes its chunk and that chunk's length, as libcurl hands a reply over in
            // pieces.
            manager.OnWriteData(reply.Take(split).ToArray(), 1, split, null);
            manager.OnWriteData(reply.Skip(split).ToArray(), 1, reply.Length - split, null);

            // The second chunk completes the reply; if each chunk were decoded on its own the
            // first character would come out garbled.
            Assert.Equal("中文微博", NextUpdate(queue).Single().Text);
        }

        [Fact]
        public void HashErrorReply_ParsesToItsErrorText()
        {
            SynQueue<object> queue;
            KBlogManager manager = Manager("alice", "wrong", out queue);
            // The request is still queued, and the transfer still succeeds at the HTTP level, so
            // Run's CURLE_OK assertion holds.
            Assert.True(manager.Issue("x"));
            // The error reply parses into one status whose Text is the server's error and whose Id
            // stays 0.
            Status error = Run(queue).Single();
            Assert.Equal("Could not authenticate you.", error.Text);
            Assert.Equal(0, error.Id);
        }
    }
}
