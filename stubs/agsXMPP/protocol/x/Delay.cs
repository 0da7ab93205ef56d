// Stand-in for agsXMPP.protocol.x.Delay: the urn:xmpp:delay stamp on a message sent later.
using System;
using System.Xml;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.x
{
    public class Delay : Element
    {
        internal Delay() : base("delay", "urn:xmpp:delay")
        {
        }

        /// <summary>The stamp in local time.</summary>
        public DateTime Stamp
        {
            get { return XmlConvert.ToDateTime(GetAttribute("stamp"), XmlDateTimeSerializationMode.Local); }
        }
    }
}
