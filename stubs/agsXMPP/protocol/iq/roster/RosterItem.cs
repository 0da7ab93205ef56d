// Stand-in for agsXMPP's jabber:iq:roster classes (agsXMPP.protocol.iq.roster).
using System.Linq;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.iq.roster
{
    public enum AskType { NONE, subscribe, unsubscribe }

    public enum SubscriptionType { none, to, from, both, remove }

    public class RosterItem : Element
    {
        /// <summary>
        /// Internal here, so only this assembly makes roster items; agsXMPP's RosterItem has public
        /// constructors, such as one taking a Jid.
        /// </summary>
        internal RosterItem() : base("item", "jabber:iq:roster")
        {
        }

        public Jid Jid
        {
            get { return GetAttributeJid("jid"); }
            internal set { SetAttribute("jid", value.ToString()); }
        }

        /// <summary>NONE when no request of this user's is pending.</summary>
        public AskType Ask
        {
            get { return GetEnum("ask", AskType.NONE); }
        }

        public SubscriptionType Subscription
        {
            get { return GetEnum("subscription", SubscriptionType.none); }
            internal set { SetAttribute("subscription", value.ToString()); }
        }

        public ElementList GetGroups()
        {
            return new ElementList(Children<Group>());
        }
    }

    public class Group : Element
    {
        internal Group() : base("group", "jabber:iq:roster")
        {
        }

        public string Name
        {
            get { return Value; }
        }
    }

    /// <summary>Adds and removes roster items by roster set.</summary>
    public class RosterManager
    {
        readonly XmppClientConnection connection;

        internal RosterManager(XmppClientConnection con)
        {
            connection = con;
        }

        public void AddRosterItem(Jid jid)
        {
            Set(new RosterItem { Jid = jid });
        }

        public void RemoveRosterItem(Jid jid)
        {
            Set(new RosterItem { Jid = jid, Subscription = SubscriptionType.remove });
        }

        void Set(RosterItem item)
        {
            IQ iq = new IQ { Type = IqType.set };
            Element query = new Element("query") { Namespace = "jabber:iq:roster" };
            query.AddChild(item);
            iq.AddChild(query);
            connection.Send(iq);
        }
    }
}
