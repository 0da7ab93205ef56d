// Stand-in for CaptureImageTool's colour table: the colours the capture dialog draws its selection with.
using System.Drawing;

namespace CaptureImageTool
{
    public abstract class CaptureImageToolColorTable
    {
        public abstract Color BorderColor { get; }
        public abstract Color BackColorNormal { get; }
        public abstract Color BackColorHover { get; }
        public abstract Color BackColorPressed { get; }
        public abstract Color ForeColor { get; }
    }
}
