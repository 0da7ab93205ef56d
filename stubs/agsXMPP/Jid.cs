// Stand-in for agsXMPP.Jid: an XMPP address user@server/resource.
using System;

namespace agsXMPP
{
    public class Jid
    {
        public Jid(string jid)
        {
            int slash = jid.IndexOf('/');
            if (slash >= 0)
            {
                Resource = jid.Substring(slash + 1);
                jid = jid.Substring(0, slash);
            }
            int at = jid.IndexOf('@');
            if (at >= 0)
            {
                User = jid.Substring(0, at);
                jid = jid.Substring(at + 1);
            }
            Server = jid;
        }

        public Jid(string user, string server, string resource)
        {
            User = user;
            Server = server;
            Resource = resource;
        }

        public string User { get; }

        public string Server { get; }

        /// <summary>
        /// Resource is internal and read-only here, whereas in agsXMPP it is public and settable,
        /// as are User and Server.
        /// </summary>
        internal string Resource { get; }

        public string Bare
        {
            get { return string.IsNullOrEmpty(User) ? Server : User + "@" + Server; }
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Resource) ? Bare : Bare + "/" + Resource;
        }

        /// <summary>User and server compare without case, the resource with it.</summary>
        public override bool Equals(object obj)
        {
            Jid other = obj as Jid;
            return !ReferenceEquals(other, null)
                && string.Equals(Bare, other.Bare, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Resource ?? "", other.Resource ?? "", StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Bare) ^ (Resource ?? "").GetHashCode();
        }

        public static bool operator ==(Jid a, Jid b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(Jid a, Jid b)
        {
            return !(a == b);
        }
    }
}
