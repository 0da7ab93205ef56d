using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace KChat
{
    /// <summary>
    /// 聊天气泡。Direction true is an own message (blue, right side), false the peer's (grey,
    /// left side); the text inside is white.
    /// </summary>
    public class ReText : Border
    {
        private static readonly Brush OwnBrush = new SolidColorBrush(Color.FromArgb(255, 2, 150, 235));
        private static readonly Brush PeerBrush = new SolidColorBrush(Color.FromArgb(255, 120, 130, 140));

        public ReText()
        {
            CornerRadius = new CornerRadius(6);
            Padding = new Thickness(6, 4, 6, 4);
            Margin = new Thickness(16, 2, 16, 6);
            Background = PeerBrush;
        }

        public bool Direction
        {
            set { Background = value ? OwnBrush : PeerBrush; }
        }
    }
}
