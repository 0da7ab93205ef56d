// Stand-in for the microblog server KChat's KBlogManager talks to: a StatusNet-style XML API on
// http://127.0.0.1:PORT/ with the statuses kept in memory. The accounts are given on the command line
// after the port, as USER:PASSWORD; the Basic-auth user is the author, and an unknown user or a wrong
// password gets the same error as no user. Every reply is the XML header line, then one <status ...>, <statuses ...>
// or <hash> element followed by a newline.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;

namespace KBlogServer
{
    class Status
    {
        public int Id;
        public string Text;
        public string User;
        public string ReplyTo;
        public DateTime CreatedAt;
    }

    static class Program
    {
        const string Header = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";
        const string StatusNet = " xmlns:statusnet=\"http://status.net/schema/api/1/\"";
        static readonly List<Status> statuses = new List<Status>();
        static readonly Dictionary<string, string> accounts = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
            foreach (string account in args.Skip(1))
            {
                int colon = account.IndexOf(':');
                accounts[account.Substring(0, colon)] = account.Substring(colon + 1);
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("KBlogServer on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string reply;
                try
                {
                    reply = Handle(context.Request);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    reply = Error(context.Request, ex.Message);
                }
                byte[] body = Encoding.UTF8.GetBytes(Header + reply + "\n");
                try
                {
                    context.Response.ContentType = "application/xml; charset=utf-8";
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    // The listener already answered this request itself (411 Length Required, say).
                    Console.WriteLine(ex.Message);
                }
            }
        }

        static string Handle(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            // The whole list goes out, newest first, with no count or paging parameter read,
            // whereas StatusNet returns the timeline a page at a time.
            if (request.HttpMethod == "GET" && path == "/statuses/public_timeline.xml")
            {
                lock (statuses)
                {
                    return "<statuses type=\"array\"" + StatusNet + ">\n"
                        + string.Concat(statuses.AsEnumerable().Reverse().Select(s => Xml(s, "") + "\n"))
                        + "</statuses>";
                }
            }
            if (request.HttpMethod != "POST")
                return NotFound(request);
            string user = BasicUser(request);
            // Errors returned from here go out with HTTP 200, since only a thrown exception sets a
            // status (500); StatusNet sends its API errors with a 4xx status such as 401 or 404.
            if (user == null)
                return Error(request, "Could not authenticate you.");
            if (path == "/statuses/update.xml")
            {
                Dictionary<string, string> form = Form(request);
                string text;
                // No length limit is checked on the text, whereas StatusNet rejects a notice
                // longer than its configured limit.
                if (!form.TryGetValue("status", out text) || text.Length == 0)
                    return Error(request, "No status text.");
                string replyTo;
                form.TryGetValue("in_reply_to_status_id", out replyTo);
                return Xml(Add(user, text, replyTo), StatusNet);
            }
            const string retweet = "/statuses/retweet/";
            if (path.StartsWith(retweet) && path.EndsWith(".xml"))
            {
                int id;
                Status original;
                lock (statuses)
                {
                    original = int.TryParse(path.Substring(retweet.Length, path.Length - retweet.Length - 4), out id)
                        ? statuses.FirstOrDefault(s => s.Id == id) : null;
                }
                if (original == null)
                    return Error(request, "No status found with that ID.");
                // The repeat is a new status whose text is RT @author plus the original text, with
                // no retweeted_status element such as StatusNet adds.
                return Xml(Add(user, "RT @" + original.User + " " + original.Text, null), StatusNet);
            }
            return NotFound(request);
        }

        static Status Add(string user, string text, string replyTo)
        {
            lock (statuses)
            {
                Status status = new Status
                {
                    Id = statuses.Count + 1,
                    Text = text,
                    User = user,
                    ReplyTo = replyTo,
                    CreatedAt = DateTime.UtcNow
                };
                statuses.Add(status);
                return status;
            }
        }

        static string Xml(Status s, string attributes)
        {
            // Each status holds only these fields, with truncated and source fixed; StatusNet's
            // status XML also carries the user's id, name and more.
            return "<status" + attributes + ">"
                + "<text>" + SecurityElement.Escape(s.Text) + "</text>"
                + "<truncated>false</truncated>"
                + "<created_at>" + s.CreatedAt.ToString("ddd MMM dd HH:mm:ss +0000 yyyy", System.Globalization.CultureInfo.InvariantCulture) + "</created_at>"
                + "<in_reply_to_status_id>" + SecurityElement.Escape(s.ReplyTo ?? "") + "</in_reply_to_status_id>"
                + "<source>api</source>"
                + "<id>" + s.Id + "</id>"
                + "<user><screen_name>" + SecurityElement.Escape(s.User) + "</screen_name></user>"
                + "</status>";
        }

        static string NotFound(HttpListenerRequest request)
        {
            return Error(request, "API method not found.");
        }

        static string Error(HttpListenerRequest request, string message)
        {
            return "<hash><request>" + SecurityElement.Escape(request.Url.AbsolutePath) + "</request>"
                + "<error>" + SecurityElement.Escape(message) + "</error></hash>";
        }

        /// <summary>The Basic-auth user when that account exists and the password is its own, else null.</summary>
        static string BasicUser(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic "))
                return null;
            string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
            int colon = credentials.IndexOf(':');
            if (colon < 0)
                return null;
            string user = credentials.Substring(0, colon);
            string password;
            return accounts.TryGetValue(user, out password) && password == credentials.Substring(colon + 1) ? user : null;
        }

        /// <summary>The url-encoded form fields; names are trimmed, as a PHP server trims them.</summary>
        static Dictionary<string, string> Form(HttpListenerRequest request)
        {
            string body;
            using (var reader = new System.IO.StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    form[WebUtility.UrlDecode(pair.Substring(0, eq)).Trim()] = WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return form;
        }
    }
}
