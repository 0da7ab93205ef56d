/*
 * Sends microblog requests over libcurl on one background worker and turns the XML replies into
 * status lists for the issue panel. Public methods build an Easy handle and put it on msgQueue.
 * The worker thread started in the constructor takes items in order, performs and cleans up each
 * handle. During a transfer, OnWriteData decodes the body into sb and calls Parse. Parse cuts one
 * complete XML document off the front of sb, builds a Status list, and queues a StatusOperation
 * back onto the same msgQueue, which the worker later passes to the panel.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Forms;
using System.Xml;

using BrarozaCommon;
using KChat;
using KChat.Curl;

namespace KChat
{
    /// <summary>
    /// One instance owns one worker thread and one response buffer, and every request made through
    /// it shares them.
    /// </summary>
    public class KBlogManager
    {
        private List<Status> StaList;      //消息队列
        private string username;           //登录用户的用户名
        private string password;           //登录用户的密码
        private string serverUrl;          //获取公共信息的地址

        SynQueue<object> msgQueue = new SynQueue<object>();    //用于处理返回信息的消息队列
        System.Threading.Thread messageThread;   //线程用于处理msgQueue中的消息
        IssuePanel issuePanel;
        KChat.KBlog.PingLunPanel pingLunPanel;

        /// <summary>
        /// Decoded response text that has arrived but not yet been parsed. Parse removes each
        /// finished document from its front, and any text after that document stays for the next
        /// write callback.
        /// </summary>
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // Keeps the bytes of a character that libcurl split between two chunks.
        System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();

        /// <summary>
        /// Starts signed out with no password, so posting calls go to the login window until
        /// SetUsernameAndPwd supplies a real name.
        /// </summary>
        public KBlogManager(string aServerUrl, IssuePanel aIssuePanel)
        {
            this.username = "guest";                    //初始状态为Gueast
            this.issuePanel = aIssuePanel;
            this.serverUrl = aServerUrl;
            // Global libcurl setup runs here, before the worker thread can perform any handle.
            KChat.Curl.Curl.GlobalInit(KChat.Curl.Curl.CURL_GLOBAL_ALL);

            messageThread = new System.Threading.Thread(new System.Threading.ThreadStart(ThreadProc));
            // As a background thread it does not keep the process alive, and its loop never ends
            // on its own.
            messageThread.IsBackground = true;
            messageThread.Start();
        }

        public void Logout()
        {
            // The name "guest" is the signed-out marker. Issue, Retweet and PingLun check for it and
            // send the user to the login window instead of posting.
            username = "guest";
            password = "";
        }

        /// <summary>
        /// 获取到easy对象后，发布出去
        /// </summary>
        private void ThreadProc()
        {
            Easy e = null;
            // Items are handled one at a time in queue order, so only one transfer writes into sb
            // at a time.
            while (true)
            {
                Util.Log("开始调用出队函数");
                object o = msgQueue.Dequeue();
                Util.Log("有对象出队了 o ="+o.ToString());
                // Two kinds of items share the queue: request handles from the public methods and
                // StatusOperation results queued by Parse while a handle is performing. Any other
                // object is dequeued and ignored.
                if (o is Easy)
                {
                    Util.Log("发帖");
                    e = o as Easy;
                    if (e != null)
                    {
                        Util.Log("开始perfrom");
                        // Perform runs the whole transfer on this thread and OnWriteData is called
                        // from inside it, so any StatusOperation it queues is handled on a later
                        // pass of this loop.
                        e.Perform();
                        Util.Log("开始Cleanup");
                        // Cleanup runs right after Perform for every handle, whatever Perform
                        // returned, so each queued handle is used once.
                        e.Cleanup();
                    }
                    Util.Log("发帖结束");
                }
                else if (o is StatusOperation)
                {
                    Util.Log("o is StatusOperation 开始更新界面上的微博内容");
                    StatusOperation operation = o as StatusOperation;
                    List<Status> statusList = operation.statusList;
                    bool isAdd = operation.isAdd;
                    if (issuePanel != null)
                    {
                        // The panel is updated from this worker thread. With no panel the parsed
                        // list is dropped.
                        issuePanel.Update(statusList,isAdd);
                    }
                    Util.Log("更新结束");
                }
            }
        }

        /// <summary>
        /// 用户登录时设置用户名和密码
        /// </summary>
        /// <param name="aUsername"></param>
        /// <param name="aPwd"></param>
        public void SetUsernameAndPwd(string aUsername, string aPwd)
        {
            username = aUsername;
            // When the name is "guest" the earlier password is kept, not replaced with aPwd.
            if (!username.Equals("guest"))
            {
                password = aPwd;
            }
        }

        /// <summary>
        /// 接受回传数据的回调函数
        /// </summary>
        public int OnWriteData(byte[] buf, int size, int nmemb, object extraData)
        {
            // The decoder keeps state between calls, so a multi-byte character split across two
            // chunks comes out whole on the later call. GetCharCount is asked first so the array
            // has exactly the right size.
            char[] str = new char[decoder.GetCharCount(buf, 0, buf.Length)];
            decoder.GetChars(buf, 0, buf.Length, str, 0);
            sb.Append(str);
            // Parse runs after every chunk. Its return value is not used here.
            this.Parse(sb);

            // Reporting size*nmemb bytes as taken tells libcurl the chunk was accepted, so the
            // transfer goes on.
            return size * nmemb;
        }

        /// <summary>
        /// 在发布Issue的时候上传数据
        /// </summary>
        public int OnReadData(byte[] buf, int size, int nmemb, object extraData)
        {
            // It writes nothing into buf and reports a full buffer as filled.
            return size * nmemb;
        }

        /// <summary>
        /// Result of one parsed reply, queued for the worker. A single status or hash reply is sent
        /// with isAdd true, and a statuses list with isAdd false.
        /// </summary>
        private class StatusOperation
        {
            public bool isAdd;
            public List<Status> statusList;
        }

        /// <summary>
        /// 解析返回的XML内容，并将解析后的内容跟XML内容都删除掉
        /// </summary>
        private bool Parse(System.Text.StringBuilder sbuilder)
        {
            string content = sbuilder.ToString();
            Util.Log("Parse content=" + content);

            // 查找Xml头
            string xmlhead = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
            // IndexOf matches the header exactly, including the double quotes and the trailing
            // newline, so a reply whose header differs in any character never parses.
            int firstHead = content.IndexOf(xmlhead);
            if (firstHead == -1)
            {
                Util.Log("错误，未发现XML头");
                // Nothing is removed in this case, so the text stays in sb and is searched again
                // after the next chunk.
                return false;
            }

            // 删除Xml头和头之前的部分
            content = content.Substring(firstHead + xmlhead.Length);

            // 1. 状态类型的数据
            if (content.StartsWith("<status "))
            {
                // Until the closing tag with its newline has arrived, nothing is removed and the
                // partial document waits in sb.
                int tail = content.IndexOf("</status>\n");
                if (tail != -1)
                {
                    tail = tail + "</status>\n".Length;
                    string s = content.Substring(0, tail);

                    // tail is counted from the end of the header, so firstHead and the header
                    // length are added back. Example: 3 stray characters, the 39-character header,
                    // and a closing tag ending 110 characters after it remove 3 + 110 + 39 = 152
                    // characters from sb.
                    sbuilder.Remove(0, firstHead + tail + xmlhead.Length);

                    // The text is already cut from sb before loading, so a document that fails to
                    // load is logged and dropped, not retried.
                    try
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        xmldoc.LoadXml(xmlhead + s);
                        // The root itself is selected here, so the list holds the one status
                        // element.
                        XmlNodeList statusList = xmldoc.SelectNodes("status");

                        List<Status> good = Status.ParseNodeList(statusList);
                        StatusOperation operation = new StatusOperation();
                        operation.isAdd = true;
                        operation.statusList = good;
                        Util.Log("StatusOperation 入队 : isadd=true");
                        // Queued rather than handed to the panel directly, so the worker passes it
                        // on after the current transfer returns.
                        msgQueue.Enqueue(operation, false);
                    }
                    catch (Exception ex)
                    {
                        Util.Log("exception:" + ex.Message);
                        Util.Log(ex.StackTrace);
                    }
                }
            }
            // 2. 哈希类型
            else if (content.StartsWith("<hash>"))
            {
                // Unlike the other two roots, the closing tag here is matched without a trailing
                // newline.
                int tail = content.IndexOf("</hash>");
                if (tail != -1)
                {
                    tail = tail + "</hash>".Length;
                    string s = content.Substring(0, tail);
                    sbuilder.Remove(0, firstHead + tail + xmlhead.Length);
                    try
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        xmldoc.LoadXml(xmlhead + s);
                        // The hash element goes to the same Status parser as a status element.
                        XmlNodeList statusList = xmldoc.SelectNodes("hash");

                        List<Status> good = Status.ParseNodeList(statusList);
                        StatusOperation operation = new StatusOperation();
                        operation.isAdd = true;
                        operation.statusList = good;
                        Util.Log("StatusOperation 入队 : isadd=true");
                        msgQueue.Enqueue(operation, false);
                    }
                    catch (Exception ex)
                    {
                        Util.Log("exception:" + ex.Message);
                        Util.Log(ex.StackTrace);
                    }
                }
            }
            // 3. List数据的处理
            else if (content.StartsWith("<statuses "))
            {
                int tail = content.IndexOf("</statuses>\n");
                if (tail != -1)
                {
                    tail = tail + "</statuses>\n".Length;
                    string s = content.Substring(0, tail);

                    sbuilder.Remove(0, firstHead + tail + xmlhead.Length);
                    try
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        string xmlbuf = xmlhead + s;

                        Util.Log("XML Content=======================================");
                        Util.Log(xmlbuf);

                        xmldoc.LoadXml(xmlbuf);
                        // Here the children of the statuses root are selected, so each status in
                        // the list becomes one node.
                        XmlNodeList statusList = xmldoc.SelectNodes("statuses/status");

                        List<Status> good = Status.ParseNodeList(statusList);
                        StatusOperation operation = new StatusOperation();
                        operation.isAdd = false;
                        operation.statusList = good;
                        Util.Log("StatusOperation 入队 : isadd=false");

                        msgQueue.Enqueue(operation, false);
                        Util.Log("StatusOperation 入队 结束");
                    }
                    catch (Exception ex)
                    {
                        Util.Log("exception:" + ex.Message);
                        Util.Log(ex.StackTrace);
                    }
                }
            }
            // A body that is still only the start of one of the three roots waits for more data.
            else if (!"<status ".StartsWith(content) && !"<hash>".StartsWith(content) && !"<statuses ".StartsWith(content))
            {
                // Any other text after the header, such as a different root element, clears the
                // whole buffer, including anything after it. An empty body after the header is a
                // prefix of all three roots, so it waits.
                sbuilder.Clear();
            }
            // true only means a header was found. It does not mean a document was parsed.
            return true;
        }

        /// <summary>
        /// 发布消息
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public bool Issue(string content)
        {
            // Checked before the content, so a signed-out call opens the login window even for
            // empty text.
            if (username.Equals("guest"))
            {
                plc.API.QuitAndShowLoginWindow();
                return false;
            }
            if(string.IsNullOrEmpty(content.Trim()))
            {
                return false;
            }

            Easy e = new Easy();
            Slist headerlist = new Slist();
            headerlist.Append("Content-Type:application/x-www-form-urlencoded; charset=UTF-8");

            Easy.WriteFunction wf = new Easy.WriteFunction(OnWriteData);
            e.SetOpt(CURLoption.CURLOPT_WRITEFUNCTION, wf);
            e.SetOpt(CURLoption.CURLOPT_HTTPHEADER, headerlist);

            // The body is one form field whose value is fully percent-encoded by urlEncode.
            e.SetOpt(CURLoption.CURLOPT_POSTFIELDS, "status="+urlEncode(content));
            // Credentials are read when the request is built, not when the worker performs it.
            e.SetOpt(CURLoption.CURLOPT_USERPWD, username + ":" + password);
            e.SetOpt(CURLoption.CURLOPT_USERAGENT, "Mozilla 4.0 (compatible; MSIE 6.0; Win32");
            e.SetOpt(CURLoption.CURLOPT_FOLLOWLOCATION, true);
            e.SetOpt(CURLoption.CURLOPT_URL, this.serverUrl + "statuses/update.xml"); //发布消息
            e.SetOpt(CURLoption.CURLOPT_POST, true);

            // true only means the request was queued. The server reply arrives later through
            // OnWriteData.
            msgQueue.Enqueue(e, false);
            return true;
        }

        /// <summary>
        /// Percent-encodes every UTF-8 byte, letters included, in lowercase hex. Example: "a b"
        /// gives "%61%20%62", and the three-byte character 好 gives "%e5%a5%bd".
        /// </summary>
        public string urlEncode(string input)
        {
            // Null and empty both give an empty string, so the field is sent as "status=" with no
            // value.
            if (string.IsNullOrEmpty(input))
            {
                return "";
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            byte[] byStr = System.Text.Encoding.UTF8.GetBytes(input);
            for (int i = 0; i < byStr.Length; i++)
            {
                builder.Append(@"%" + byStr[i].ToString("x2"));
            }
            return (builder.ToString());
        }

        /// <summary>
        /// 获得公共消息
        /// </summary>
        public void RequestPublic()
        {
            // A plain GET of the public timeline with no guest check and no credentials, so guests
            // can call it.
            Easy e = new Easy();
            Easy.WriteFunction wf = new Easy.WriteFunction(OnWriteData);
            e.SetOpt(CURLoption.CURLOPT_WRITEFUNCTION, wf);
            Easy.ReadFunction rf = new Easy.ReadFunction(OnReadData);
            e.SetOpt(CURLoption.CURLOPT_READFUNCTION, rf);
            e.SetOpt(CURLoption.CURLOPT_FOLLOWLOCATION, true);
            e.SetOpt(CURLoption.CURLOPT_URL, this.serverUrl + "statuses/public_timeline.xml");     //获取公共时间线
            msgQueue.Enqueue(e, false);
        }

        /// <summary>
        /// 转发微博
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public bool Retweet(Status status)
        {
            if (status == null)
            {
                return false;
            }
            // uid holds the Id of the status being retweeted and goes into the URL path.
            int uid = status.Id;
            if (username.Equals("guest"))
            {
                plc.API.QuitAndShowLoginWindow();
                return false;
            }

            Easy e = new Easy();
            Easy.WriteFunction wf = new Easy.WriteFunction(OnWriteData);
            e.SetOpt(CURLoption.CURLOPT_WRITEFUNCTION, wf);

            e.SetOpt(CURLoption.CURLOPT_USERPWD, username + ":" + password);
            e.SetOpt(CURLoption.CURLOPT_USERAGENT, "Mozilla 4.0 (compatible; MSIE 6.0; Win32");
            e.SetOpt(CURLoption.CURLOPT_URL, this.serverUrl + "statuses/retweet/" + uid + ".xml"); //转发微博
            // A POST with no body, since the status to retweet is given only by the URL.
            e.SetOpt(CURLoption.CURLOPT_POST, true);

            msgQueue.Enqueue(e, false);
            return true;
        }

        /// <summary>
        /// 回复消息
        /// </summary>
        /// <param name="status">需要回复的对象</param>
        /// <param name="content">消息内容</param>
        /// <returns></returns>
        public bool PingLun(Status status, string content)
        {
            if (status == null)
            {
                return false;
            }
            int uid = status.Id;
            if (username.Equals("guest"))
            {
                plc.API.QuitAndShowLoginWindow();
                return false;
            }
            // Unlike Issue, this does not trim the text, so a message of only spaces is still
            // posted.
            if (string.IsNullOrEmpty(content))
            {
                return false;
            }

            Easy e = new Easy();
            Slist headerlist = new Slist();
            headerlist.Append("Content-Type:application/x-www-form-urlencoded; charset=UTF-8");

            Easy.WriteFunction wf = new Easy.WriteFunction(OnWriteData);
            e.SetOpt(CURLoption.CURLOPT_WRITEFUNCTION, wf);
            e.SetOpt(CURLoption.CURLOPT_HTTPHEADER, headerlist);

            // The reply target is added as a second form field after the encoded text.
            e.SetOpt(CURLoption.CURLOPT_POSTFIELDS, "status="+urlEncode(content)+ "&in_reply_to_status_id=" + uid);
            // As in Issue, the credentials are read when the request is built.
            e.SetOpt(CURLoption.CURLOPT_USERPWD, username + ":" + password);
            e.SetOpt(CURLoption.CURLOPT_USERAGENT, "Mozilla 4.0 (compatible; MSIE 6.0; Win32");
            e.SetOpt(CURLoption.CURLOPT_FOLLOWLOCATION, true);
            e.SetOpt(CURLoption.CURLOPT_URL, this.serverUrl + "statuses/update.xml"); //发布消息
            e.SetOpt(CURLoption.CURLOPT_POST, true);

            msgQueue.Enqueue(e, false);
            return true;
        }

        /// <summary>
        /// 获得公共时间线上的消息
        /// </summary>
        public void RequestPingLun()
        {
            // The same request as RequestPublic, a GET of the public timeline, so its reply takes
            // the same Parse path.
            Easy e = new Easy();
            Easy.WriteFunction wf = new Easy.WriteFunction(OnWriteData);
            e.SetOpt(CURLoption.CURLOPT_WRITEFUNCTION, wf);
            Easy.ReadFunction rf = new Easy.ReadFunction(OnReadData);
            e.SetOpt(CURLoption.CURLOPT_READFUNCTION, rf);
            e.SetOpt(CURLoption.CURLOPT_FOLLOWLOCATION, true);
            e.SetOpt(CURLoption.CURLOPT_URL, this.serverUrl + "statuses/public_timeline.xml");     //获取公共时间线
            msgQueue.Enqueue(e, false);
        }
    }
}
