// Stand-in for CaptureImageTool's capture dialog: a full-screen snapshot in which the user drags a
// rectangle; the mouse-up returns OK with Image set to that part, Escape cancels.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CaptureImageTool
{
    public class captureImageTool : Form
    {
        readonly Bitmap screen;
        Point start;
        Rectangle selection;
        bool dragging;

        public Image Image { get; private set; }

        /// <summary>Colours of the selection frame; without one the frame is drawn in the system highlight colour.</summary>
        public CaptureImageToolColorTable ColorTable { get; set; }

        public captureImageTool()
        {
            Rectangle bounds = SystemInformation.VirtualScreen;
            screen = new Bitmap(bounds.Width, bounds.Height);
            using (Graphics g = Graphics.FromImage(screen))
            {
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
            KeyPreview = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
            }
            base.OnKeyDown(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                dragging = true;
                start = e.Location;
                selection = Rectangle.Empty;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragging)
            {
                selection = Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y),
                    Math.Max(start.X, e.X), Math.Max(start.Y, e.Y));
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (dragging && selection.Width > 0 && selection.Height > 0)
            {
                dragging = false;
                Image = screen.Clone(selection, screen.PixelFormat);
                DialogResult = DialogResult.OK;
            }
            dragging = false;
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImage(screen, Point.Empty);
            if (selection.Width > 0 && selection.Height > 0)
            {
                Color border = ColorTable != null ? ColorTable.BorderColor : SystemColors.Highlight;
                using (Pen pen = new Pen(border, 2))
                {
                    e.Graphics.DrawRectangle(pen, selection);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                screen.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
