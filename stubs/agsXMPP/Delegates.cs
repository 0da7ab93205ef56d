// Stand-in for agsXMPP's event delegates.
using System;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;

namespace agsXMPP
{
    public delegate void ObjectHandler(object sender);

    public delegate void XmppElementHandler(object sender, Element e);

    public delegate void ErrorHandler(object sender, Exception ex);

    public delegate void IqCB(object sender, IQ iq, object data);
}
