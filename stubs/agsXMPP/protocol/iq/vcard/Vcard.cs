// Stand-in for agsXMPP's vcard-temp classes (agsXMPP.protocol.iq.vcard): the iq, the vCard and its photo.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol.iq.vcard
{
    public class VcardIq : IQ
    {
        public VcardIq(IqType type)
        {
            Type = type;
            AddChild(new Vcard());
        }

        public Vcard Vcard
        {
            get { return Child("vCard") as Vcard; }
        }
    }

    public class Vcard : Element
    {
        internal Vcard() : base("vCard", "vcard-temp")
        {
        }

        public string Nickname
        {
            set { SetTag("NICKNAME", value); }
        }

        public Photo Photo
        {
            set
            {
                RemoveChildren("PHOTO");
                AddChild(value);
            }
        }
    }

    public class Photo : Element
    {
        public Photo() : base("PHOTO")
        {
        }

        /// <summary>Stores the picture encoded in the format given: its TYPE and its base64 BINVAL.</summary>
        public void SetImage(Image image, ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, format);
                SetTag("TYPE", "image/" + format.ToString().ToLowerInvariant());
                SetTag("BINVAL", System.Convert.ToBase64String(ms.ToArray()));
            }
        }
    }
}
