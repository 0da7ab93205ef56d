// Stand-in for agsXMPP.XmppClientConnection: a small XMPP client over TCP (RFC 6120/6121). Open() connects on
// a reader thread of its own: optional STARTTLS, SASL PLAIN, resource binding, session, then the roster and
// the first presence; afterwards every stanza the server sends is raised as an event on that thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.Xml.Dom;

namespace agsXMPP
{
    public class XmppClientConnection
    {
        public delegate void RosterHandler(object sender, RosterItem item);

        public event ObjectHandler OnLogin;
        public event XmppElementHandler OnAuthError;
        public event ErrorHandler OnError;
        public event PresenceHandler OnPresence;
        public event ObjectHandler OnRosterStart;
        public event ObjectHandler OnRosterEnd;
        public event RosterHandler OnRosterItem;
        public event MessageHandler OnMessage;

        /// <summary>One opened stream: what Close ends and what Send writes to.</summary>
        class Session
        {
            public TcpClient Tcp = new TcpClient();
            public Stream Stream;
            public XmlReader Reader;
            /// <summary>Signed in: from here on Send may write.</summary>
            public volatile bool Ready;
            public volatile bool Closed;
        }

        readonly string connectServer;
        readonly object writeLock = new object();
        Session session;

        /// <param name="connectServer">The host to dial; null dials Server.</param>
        public XmppClientConnection(string connectServer)
        {
            this.connectServer = connectServer;
            IqGrabber = new IqGrabber(this);
            RosterManager = new RosterManager(this);
            PresenceManager = new PresenceManager(this);
            Port = 5222;
        }

        public string Server { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Resource { get; set; }
        public int Priority { get; set; }
        public int Port { get; set; }
        /// <summary>TLS from the first byte, on a port that expects it.</summary>
        public bool UseSSL { get; set; }
        /// <summary>Kept for the caller; the host dialled is the one given to the constructor, else Server.</summary>
        public bool AutoResolveConnectServer { get; set; }
        public bool UseStartTLS { get; set; }
        /// <summary>Kept for the caller; accounts are not registered in-band.</summary>
        public bool RegisterAccount { get; set; }

        public Jid MyJID { get; private set; }
        public IqGrabber IqGrabber { get; }
        public RosterManager RosterManager { get; }
        public PresenceManager PresenceManager { get; }

        /// <summary>
        /// Closes the earlier stream, if one is still open or signing in, then starts connecting and
        /// signing in; the outcome arrives as OnLogin, OnAuthError or OnError.
        /// </summary>
        public void Open()
        {
            Close();
            Session s = new Session();
            lock (writeLock)
            {
                session = s;
            }
            Thread reader = new Thread(() => Run(s));
            reader.IsBackground = true;
            reader.Name = "XMPP " + Username;
            reader.Start();
        }

        /// <summary>Ends the stream and the socket; no event is raised for it.</summary>
        public void Close()
        {
            Session s = session;
            if (s != null)
                Close(s);
        }

        /// <summary>Ends one stream; it stops being the current one if it was.</summary>
        void Close(Session s)
        {
            lock (writeLock)
            {
                if (session == s)
                    session = null;
                if (s.Closed)
                    return;
                s.Closed = true;
                try
                {
                    if (s.Stream != null)
                        Write(s, "</stream:stream>");
                }
                catch (IOException)
                {
                }
            }
            s.Tcp.Close();
        }

        /// <summary>Sends a stanza on the signed-in stream; without one it is dropped.</summary>
        public void Send(Element e)
        {
            lock (writeLock)
            {
                if (session != null && session.Ready)
                    Write(session, e.ToXml("jabber:client"));
            }
        }

        static void Write(Session s, string xml)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            s.Stream.Write(bytes, 0, bytes.Length);
            s.Stream.Flush();
        }

        void Run(Session s)
        {
            try
            {
                s.Tcp.Connect(connectServer ?? Server, Port);
                s.Stream = s.Tcp.GetStream();
                if (UseSSL)
                    s.Stream = Tls(s.Stream);
                Element features = StartStream(s);
                if (UseStartTLS && features.Child("starttls") != null)
                {
                    Write(s, "<starttls xmlns='urn:ietf:params:xml:ns:xmpp-tls'/>");
                    if (Next(s).TagName != "proceed")
                        throw new IOException("the server refused STARTTLS");
                    s.Stream = Tls(s.Stream);
                    features = StartStream(s);
                }
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + Username + "\0" + Password));
                Write(s, "<auth xmlns='urn:ietf:params:xml:ns:xmpp-sasl' mechanism='PLAIN'>" + credentials + "</auth>");
                Element answer = Next(s);
                if (answer.TagName != "success")
                {
                    Close(s);
                    OnAuthError?.Invoke(this, answer);
                    return;
                }
                features = StartStream(s);

                IQ bind = new IQ { Type = IqType.set };
                Element bindRequest = new Element("bind") { Namespace = "urn:ietf:params:xml:ns:xmpp-bind" };
                bindRequest.SetTag("resource", Resource);
                bind.AddChild(bindRequest);
                MyJID = new Jid(Request(s, bind).Child("bind").GetTag("jid"));
                if (features.Child("session") != null)
                {
                    IQ start = new IQ { Type = IqType.set, To = new Jid(Server) };
                    start.AddChild(new Element("session") { Namespace = "urn:ietf:params:xml:ns:xmpp-session" });
                    Request(s, start);
                }
                s.Ready = true;
                OnLogin?.Invoke(this);

                IQ roster = new IQ { Type = IqType.get };
                roster.AddChild(new Element("query") { Namespace = "jabber:iq:roster" });
                IqGrabber.SendIq(roster, OnRosterResult);

                Element stanza;
                while ((stanza = Next(s)) != null)
                {
                    if (stanza.TagName == "error")
                        throw new IOException("stream error: " + stanza.InnerXml);
                    try
                    {
                        Dispatch(stanza);
                    }
                    catch (Exception ex)
                    {
                        OnError?.Invoke(this, ex);
                    }
                }
                throw new IOException("the server closed the stream");
            }
            catch (Exception ex)
            {
                if (!s.Closed)
                {
                    Close(s);
                    OnError?.Invoke(this, ex);
                }
            }
        }

        Stream Tls(Stream plain)
        {
            SslStream tls = new SslStream(plain);
            tls.AuthenticateAsClient(Server);
            return tls;
        }

        /// <summary>Opens a stream to Server and returns the features the server offers on it.</summary>
        Element StartStream(Session s)
        {
            Write(s, "<?xml version='1.0'?><stream:stream to='" + Server + "' xmlns='jabber:client'"
                + " xmlns:stream='http://etherx.jabber.org/streams' version='1.0'>");
            s.Reader = XmlReader.Create(s.Stream, new XmlReaderSettings { CloseInput = false, DtdProcessing = DtdProcessing.Prohibit });
            s.Reader.MoveToContent();
            Element features = Next(s);
            if (features == null || features.TagName != "features")
                throw new IOException("the server sent no stream features: " + features);
            return features;
        }

        /// <summary>The next element of the stream, or null when the server ends it.</summary>
        static Element Next(Session s)
        {
            while (s.Reader.Read())
            {
                if (s.Reader.NodeType == XmlNodeType.Element)
                    return Element.Read(s.Reader);
                if (s.Reader.NodeType == XmlNodeType.EndElement)
                    return null;
            }
            return null;
        }

        /// <summary>Sends an iq while signing in and returns the server's result to it.</summary>
        IQ Request(Session s, IQ iq)
        {
            Write(s, iq.ToXml("jabber:client"));
            IQ reply = Next(s) as IQ;
            if (reply == null || reply.Id != iq.Id || reply.Type != IqType.result)
                throw new IOException("the server refused " + iq + ": " + reply);
            return reply;
        }

        void Dispatch(Element stanza)
        {
            if (stanza is Message)
            {
                OnMessage?.Invoke(this, (Message)stanza);
            }
            else if (stanza is Presence)
            {
                OnPresence?.Invoke(this, (Presence)stanza);
            }
            else if (stanza is IQ)
            {
                IQ iq = (IQ)stanza;
                if (iq.Type == IqType.result || iq.Type == IqType.error)
                {
                    IqGrabber.Handle(iq);
                    return;
                }
                IQ reply = new IQ { Id = iq.Id, To = iq.From, Type = IqType.result };
                if (iq.Type == IqType.set && iq.Query != null && iq.Query.Namespace == "jabber:iq:roster")
                {
                    Send(reply);
                    foreach (RosterItem item in iq.Query.Children<RosterItem>())
                        OnRosterItem?.Invoke(this, item);
                    return;
                }
                reply.Type = IqType.error;
                Element error = new Element("error");
                error.SetAttribute("type", "cancel");
                error.AddChild(new Element("service-unavailable") { Namespace = "urn:ietf:params:xml:ns:xmpp-stanzas" });
                reply.AddChild(error);
                Send(reply);
            }
        }

        /// <summary>The roster asked for at sign-in; then this client's presence goes out.</summary>
        void OnRosterResult(object sender, IQ iq, object data)
        {
            OnRosterStart?.Invoke(this);
            if (iq.Query != null)
            {
                foreach (RosterItem item in iq.Query.Children<RosterItem>())
                    OnRosterItem?.Invoke(this, item);
            }
            OnRosterEnd?.Invoke(this);
            Presence presence = new Presence();
            presence.SetTag("priority", Priority.ToString());
            Send(presence);
        }
    }

    /// <summary>Sends iqs and hands each result or error to the callback it was sent with.</summary>
    public class IqGrabber
    {
        readonly XmppClientConnection connection;
        readonly Dictionary<string, KeyValuePair<IqCB, object>> pending = new Dictionary<string, KeyValuePair<IqCB, object>>();

        internal IqGrabber(XmppClientConnection connection)
        {
            this.connection = connection;
        }

        public void SendIq(IQ iq, IqCB cb = null, object data = null)
        {
            if (cb != null)
            {
                lock (pending)
                {
                    pending[iq.Id] = new KeyValuePair<IqCB, object>(cb, data);
                }
            }
            connection.Send(iq);
        }

        /// <summary>Forgets the callback of a sent iq; its answer is then dropped.</summary>
        public void Remove(string id)
        {
            lock (pending)
            {
                pending.Remove(id);
            }
        }

        internal void Handle(IQ iq)
        {
            KeyValuePair<IqCB, object> callback;
            lock (pending)
            {
                if (iq.Id == null || !pending.TryGetValue(iq.Id, out callback))
                    return;
                pending.Remove(iq.Id);
            }
            callback.Key(connection, iq, callback.Value);
        }
    }
}
