using System.Collections.Generic;
using System.Xml;

namespace KChat
{
    /// <summary>
    /// 一条微博。A status element of the microblog server's XML API, or the error of a hash
    /// reply, which has no id.
    /// </summary>
    public class Status
    {
        public int Id { get; private set; }
        public string Text { get; private set; }
        public string Replyid { get; private set; }
        public string User { get; private set; }
        public string CreatedAt { get; private set; }

        /// <summary>
        /// Reads status elements (id, text, in_reply_to_status_id, created_at, user/screen_name)
        /// and hash elements (error).
        /// </summary>
        public static List<Status> ParseNodeList(XmlNodeList nodes)
        {
            List<Status> list = new List<Status>();
            foreach (XmlNode node in nodes)
            {
                Status status = new Status();
                if (node.Name == "hash")
                {
                    status.Text = Child(node, "error");
                }
                else
                {
                    int id;
                    int.TryParse(Child(node, "id"), out id);
                    status.Id = id;
                    status.Text = Child(node, "text");
                    status.Replyid = Child(node, "in_reply_to_status_id");
                    status.User = Child(node, "user/screen_name");
                    status.CreatedAt = Child(node, "created_at");
                }
                list.Add(status);
            }
            return list;
        }

        static string Child(XmlNode node, string path)
        {
            XmlNode child = node.SelectSingleNode(path);
            return child == null ? null : child.InnerText;
        }

        public override string ToString()
        {
            return "[" + Id + "][" + User + "][" + Text + "]";
        }
    }
}
