// Stand-in for agsXMPP's jabber:iq:search classes (agsXMPP.protocol.iq.search).
using agsXMPP.protocol.client;
using agsXMPP.protocol.x.data;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.iq.search
{
    public class SearchIq : IQ
    {
        public SearchIq()
        {
            AddChild(new Search());
        }

        public new Search Query
        {
            get { return Child("query") as Search; }
        }
    }

    public class Search : Element
    {
        internal Search() : base("query", "jabber:iq:search")
        {
        }

        /// <summary>The data form the search is asked or answered with.</summary>
        public Data Data
        {
            get { return Child("x") as Data; }
            set
            {
                RemoveChildren("x");
                AddChild(value);
            }
        }
    }
}
