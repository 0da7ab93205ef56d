using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using KChat.Curl;
using Xunit;

namespace KChat.Tests
{
    /// <summary>
    /// The libcurl transport and the reply parsing of KBlogManager, against the microblog server.
    /// </summary>
    public class MicroblogTests
    {
        const string XmlHead = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";

        /// <summary>Performs an Easy handle set up as KBlogManager.Issue and RequestPublic set one up and returns the reply.</summary>
        static string Perform(string path, string postFields, string userPwd)
        {
            List<byte> reply = new List<byte>();
            Easy e = new Easy();
            Slist headerlist = new Slist();
            headerlist.Append("Content-Type:application/x-www-form-urlencoded");
            headerlist.Append("charset=UTF-8");
            e.SetOpt(CURLoption.CURLOPT_WRITEFUNCTION, new Easy.WriteFunction((buf, size, nmemb, extra) =>
            {
                reply.AddRange(buf);
                return size * nmemb;
            }));
            e.SetOpt(CURLoption.CURLOPT_HTTPHEADER, headerlist);
            if (postFields != null)
            {
                e.SetOpt(CURLoption.CURLOPT_POSTFIELDS, postFields);
                e.SetOpt(CURLoption.CURLOPT_POST, true);
            }
            else
            {
                // RequestPublic also hands over a read callback, which a GET never calls.
                e.SetOpt(CURLoption.CURLOPT_READFUNCTION, new Easy.ReadFunction((buf, size, nmemb, extra) => size * nmemb));
            }
            if (userPwd != null)
            {
                e.SetOpt(CURLoption.CURLOPT_USERPWD, userPwd);
            }
            e.SetOpt(CURLoption.CURLOPT_USERAGENT, "Mozilla 4.0 (compatible; MSIE 6.0; Win32");
            e.SetOpt(CURLoption.CURLOPT_FOLLOWLOCATION, true);
            e.SetOpt(CURLoption.CURLOPT_URL, Servers.KBlogUrl + path);
            Assert.Equal(CURLcode.CURLE_OK, e.Perform());
            e.Cleanup();
            headerlist.FreeAll();
            return Encoding.UTF8.GetString(reply.ToArray());
        }

        static List<Status> Parse(string reply, string xpath)
        {
            Assert.StartsWith(XmlHead, reply);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(reply);
            return Status.ParseNodeList(doc.SelectNodes(xpath));
        }

        static string UrlEncode(string text)
        {
            return string.Concat(Encoding.UTF8.GetBytes(text).Select(b => "%" + b.ToString("x2")));
        }

        [Fact]
        public void Issue_PostsAndThePublicTimelineShowsIt()
        {
            string text = "微博 " + Guid.NewGuid();
            string reply = Perform("statuses/update.xml", "status='" + UrlEncode(text) + "'", "alice:alice-pass");
            Assert.StartsWith(XmlHead + "<status ", reply);
            Assert.EndsWith("</status>\n", reply);
            Status posted = Parse(reply, "status").Single();
            Assert.Equal("'" + text + "'", posted.Text);
            Assert.Equal("alice", posted.User);

            string timeline = Perform("statuses/public_timeline.xml", null, null);
            Assert.StartsWith(XmlHead + "<statuses ", timeline);
            Status listed = Parse(timeline, "statuses/status").Single(s => s.Id == posted.Id);
            Assert.Equal(posted.Text, listed.Text);
            Assert.Equal("", listed.Replyid);
        }

        [Fact]
        public void PingLun_CarriesTheRepliedId()
        {
            Status first = Parse(Perform("statuses/update.xml", "status='" + UrlEncode("first") + "'", "alice:alice-pass"), "status").Single();
            string reply = Perform("statuses/update.xml",
                "status='" + UrlEncode("评论") + "'& in_reply_to_status_id=" + first.Id, "bob:bob-pass");
            Status comment = Parse(reply, "status").Single();
            Assert.Equal(first.Id.ToString(), comment.Replyid);
            Assert.NotEqual(first.Id, comment.Id);
        }

        /// <summary>
        /// A reply fed to KBlogManager.OnWriteData in two chunks, split inside a Chinese character.
        /// The constructor starts a thread whose body names IssuePanel, so the manager is made
        /// without it and its fields get the values their initialisers give.
        /// </summary>
        [Fact]
        public void OnWriteData_JoinsACharacterSplitBetweenChunks()
        {
            KBlogManager manager = (KBlogManager)RuntimeHelpers.GetUninitializedObject(typeof(KBlogManager));
            FieldInfo queueField = typeof(KBlogManager).GetField("msgQueue", BindingFlags.NonPublic | BindingFlags.Instance);
            object queue = Activator.CreateInstance(queueField.FieldType);
            queueField.SetValue(manager, queue);
            typeof(KBlogManager).GetField("sb", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, new StringBuilder());
            typeof(KBlogManager).GetField("decoder", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, Encoding.UTF8.GetDecoder());

            string head = XmlHead + "<status xmlns:statusnet=\"http://status.net/schema/api/1/\"><id>7</id><text>";
            byte[] reply = Encoding.UTF8.GetBytes(head + "中文微博</text></status>\n");
            int split = Encoding.UTF8.GetByteCount(head) + 1;
            manager.OnWriteData(reply.Take(split).ToArray(), 1, split, null);
            manager.OnWriteData(reply.Skip(split).ToArray(), 1, reply.Length - split, null);

            Task<object> dequeue = Task.Run(() => queue.GetType().GetMethod("Dequeue").Invoke(queue, null));
            Assert.True(dequeue.Wait(5000), "nothing was queued for the panel");
            object operation = dequeue.Result;
            List<Status> statuses = (List<Status>)operation.GetType().GetField("statusList").GetValue(operation);
            Assert.Equal("中文微博", statuses.Single().Text);
        }

        [Fact]
        public void HashErrorReply_ParsesToItsErrorText()
        {
            // A guest's comment: PingLun has no guest check and sends "guest" with no password.
            string reply = Perform("statuses/update.xml", "status='x'& in_reply_to_status_id=1", "guest:");
            Assert.StartsWith(XmlHead + "<hash>", reply);
            Status error = Parse(reply, "hash").Single();
            Assert.Equal("Could not authenticate you.", error.Text);
            Assert.Equal(0, error.Id);
        }
    }
}
