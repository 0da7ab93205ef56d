// Stand-in for agsXMPP's client stanzas (agsXMPP.protocol.client): message, presence and iq.
using System.Threading;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.client
{
    public enum MessageType { normal, chat, groupchat, headline, error }

    public enum PresenceType { available, subscribe, subscribed, unsubscribe, unsubscribed, unavailable, probe, error }

    public enum IqType { get, set, result, error }

    public delegate void MessageHandler(object sender, Message msg);

    public delegate void PresenceHandler(object sender, Presence pres);

    public class Message : Element
    {
        public Message() : base("message", "jabber:client")
        {
        }

        public MessageType Type
        {
            get { return GetEnum("type", MessageType.normal); }
            set { SetAttribute("type", value.ToString()); }
        }

        public Jid To
        {
            get { return GetAttributeJid("to"); }
            set { SetAttribute("to", value == null ? null : value.ToString()); }
        }

        public Jid From
        {
            get { return GetAttributeJid("from"); }
        }

        public string Body
        {
            get { return GetTag("body"); }
            set { SetTag("body", value); }
        }

        /// <summary>The time stamp a server puts on a message it kept while the receiver was offline.</summary>
        public x.Delay XDelay
        {
            get { return Child("delay") as x.Delay; }
        }
    }

    public class Presence : Element
    {
        /// <summary>
        /// Internal in this stub, so only this assembly can build a Presence; agsXMPP's Presence
        /// has public constructors.
        /// </summary>
        internal Presence() : base("presence", "jabber:client")
        {
        }

        public PresenceType Type
        {
            get { return GetEnum("type", PresenceType.available); }
            internal set { SetAttribute("type", value == PresenceType.available ? null : value.ToString()); }
        }

        public Jid From
        {
            get { return GetAttributeJid("from"); }
        }

        /// <summary>
        /// Write-only and internal here, unlike agsXMPP, where To is a public property that can
        /// also be read.
        /// </summary>
        internal Jid To
        {
            set { SetAttribute("to", value.ToString()); }
        }
    }

    public class IQ : Element
    {
        static int lastId;

        public IQ() : base("iq", "jabber:client")
        {
            Id = "kc_" + Interlocked.Increment(ref lastId);
        }

        public Jid To
        {
            get { return GetAttributeJid("to"); }
            set { SetAttribute("to", value == null ? null : value.ToString()); }
        }

        public Jid From
        {
            get { return GetAttributeJid("from"); }
            set { SetAttribute("from", value == null ? null : value.ToString()); }
        }

        public IqType Type
        {
            get { return GetEnum("type", IqType.get); }
            set { SetAttribute("type", value.ToString()); }
        }

        public string Id
        {
            get { return GetAttribute("id"); }
            // The setter is internal here, while agsXMPP lets callers set a stanza's Id.
            internal set { SetAttribute("id", value); }
        }

        /// <summary>The query child, whose namespace says what the iq is about.</summary>
        public Element Query
        {
            get { return Child("query"); }
        }
    }

    /// <summary>Sends the presences that ask for, grant and refuse a subscription.</summary>
    public class PresenceManager
    {
        readonly XmppClientConnection connection;

        public PresenceManager(XmppClientConnection con)
        {
            connection = con;
        }

        public void Subscribe(Jid to)
        {
            Send(to, PresenceType.subscribe);
        }

        public void ApproveSubscriptionRequest(Jid to)
        {
            Send(to, PresenceType.subscribed);
        }

        public void RefuseSubscriptionRequest(Jid to)
        {
            Send(to, PresenceType.unsubscribed);
        }

        void Send(Jid to, PresenceType type)
        {
            connection.Send(new Presence { To = to, Type = type });
        }
    }
}
