// Stand-in for agsXMPP's jabber:x:data forms (agsXMPP.protocol.x.data): a form, its fields and the items of a result.
using System.Linq;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.x.data
{
    /// <summary>
    /// Only submit exists in this stub; agsXMPP's XDataFormType also has form, result and cancel.
    /// </summary>
    public enum XDataFormType { submit }

    /// <summary>
    /// This stub has three field types; agsXMPP's FieldType also has the other jabber:x:data types,
    /// such as List_Single.
    /// </summary>
    public enum FieldType { Boolean, Text_Single, Hidden }

    public class Data : Element
    {
        internal Data() : base("x", "jabber:x:data")
        {
        }

        public Data(XDataFormType type) : this()
        {
            SetAttribute("type", type.ToString());
        }

        public void AddField(Field field)
        {
            AddChild(field);
        }

        /// <summary>The items of a result form, one per hit.</summary>
        public Item[] GetItems()
        {
            return Children<Item>().ToArray();
        }
    }

    public class Field : Element
    {
        internal Field() : base("field", "jabber:x:data")
        {
        }

        public Field(FieldType type) : this()
        {
            SetAttribute("type", type.ToString().ToLowerInvariant().Replace('_', '-'));
        }

        public string Var
        {
            get { return GetAttribute("var"); }
            set { SetAttribute("var", value); }
        }

        public void SetValueBool(bool value)
        {
            RemoveChildren("value");
            AddValue(value ? "1" : "0");
        }

        public void AddValue(string value)
        {
            AddChild(new Element("value") { Value = value });
        }

        public void AddValues(string[] values)
        {
            foreach (string value in values)
                AddValue(value);
        }

        /// <summary>The first value, or null.</summary>
        public string GetValue()
        {
            return GetTag("value");
        }

        public Jid GetValueJid()
        {
            string value = GetValue();
            return value == null ? null : new Jid(value);
        }
    }

    public class Item : Element
    {
        internal Item() : base("item", "jabber:x:data")
        {
        }

        public Field[] GetFields()
        {
            return Children<Field>().ToArray();
        }

        public Field GetField(string var)
        {
            return Children<Field>().FirstOrDefault(f => f.Var == var);
        }
    }
}
