/*
 * Supplies fixed colours to the capture tool. Each overridden property returns one static Color
 * that is built once, so every instance hands out the same values.
 */
using System.Drawing;
using CaptureImageTool;
namespace KChat.KBlog
{
    public class ProfessionalCaptureImageToolColorTable : CaptureImageToolColorTable
    {
        /// <summary>
        /// BorderColor and BackColorHover return the same value, so changing only one of these
        /// fields makes them differ.
        /// </summary>
        private static readonly Color _borderColor = Color.FromArgb(0x6a, 0xff, 0x22);
        private static readonly Color _backColorNormal = Color.FromArgb(0xdd, 0xff, 0xcd);
        private static readonly Color _backColorHover = Color.FromArgb(0x6a, 0xff, 0x22);
        private static readonly Color _backColorPressed = Color.FromArgb(0x4a, 0xe2, 0x00);
        private static readonly Color _foreColor = Color.FromArgb(0x29, 0x7e, 0x00);

        /// <summary>
        /// Holds no state of its own. All colours come from the static fields above.
        /// </summary>
        public ProfessionalCaptureImageToolColorTable()
        {
        }

        public override Color BorderColor
        {
            get    { return _borderColor; }
        }

        public override Color BackColorNormal
        {
            get { return _backColorNormal; }
        }

        public override Color BackColorHover
        {
            get    { return _backColorHover; }
        }

        public override Color BackColorPressed
        {
            get      { return _backColorPressed; }
        }

        public override Color ForeColor
        {
            get      { return _foreColor; }
        }
    }
}
