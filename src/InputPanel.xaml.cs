/*
 * Reads the rich-text box into one message string and passes it to the ISay target set through
 * SayInterface; the box is cleared only after Say accepts. Pictures met while building are
 * collected as base64. When the target is a ChatPanel, each picture is stored again for the
 * screenshot's user or the current chat partner. SetCaptureFile and SetCaptureUser record a pasted
 * screenshot so its file can be reused as it is, and both are reset after a send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace KChat
{
    /// <summary>
    /// 输入框。On send the box becomes the text that ChatPanel.addPanel draws again: text
    /// pieces, emoticons as "#(n)#" and pictures as "&lt;@A" plus base64 JPEG, joined by '&amp;'.
    /// </summary>
    public partial class InputPanel : UserControl
    {
        /// <summary>
        /// An image whose file path starts with this folder, ignoring case, is sent as an emoticon
        /// code rather than as picture data.
        /// </summary>
        private string faceFolder = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "Plugins\\KChat\\Face\\";
        private ISay sayInterface;
        /// <summary>
        /// Path of the screenshot now in the box, or null when there is none.
        /// </summary>
        private string captureFile;
        /// <summary>
        /// The partner the screenshot belongs to; when null, Send falls back to the ChatPanel's
        /// current target.
        /// </summary>
        private UserInfo captureUser;

        public ISay SayInterface
        {
            set { sayInterface = value; }
        }

        public InputPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 截图已放入输入框：记下图片文件（在 folder 中）
        /// </summary>
        public void SetCaptureFile(string fileName, string folder)
        {
            captureFile = fileName;
        }

        /// <summary>
        /// 截图所属的聊天对象（可为空）
        /// </summary>
        public void SetCaptureUser(UserInfo userInfo)
        {
            captureUser = userInfo;
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            Send();
        }

        /// <summary>
        /// Enter sends; Shift+Enter starts a new line.
        /// </summary>
        private void tbContent_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                // Marking the key handled stops the box from also inserting the Enter as a line
                // break.
                e.Handled = true;
                Send();
            }
        }

        private void btnFace_Click(object sender, RoutedEventArgs e)
        {
            FacePanel facepanel = KChatMainWnd.MainWnd.facepanel;
            // Once a window has been built around the shared FacePanel, the panel's parent is that
            // window, so later clicks reuse it; a WPF element can have only one parent.
            Window window = facepanel.Parent as Window;
            if (window == null)
            {
                window = new Window();
                window.Content = facepanel;
                window.Title = "表情";
                window.Width = 360;
                window.Height = 260;
                window.ShowInTaskbar = false;
                window.WindowStyle = WindowStyle.ToolWindow;
                window.Owner = Window.GetWindow(this);
                // Closing only hides the window, so the one FacePanel can be shown again.
                window.Closing += (s, args) =>
                {
                    args.Cancel = true;
                    ((Window)s).Hide();
                };
            }
            window.Show();
            window.Activate();
        }

        private void Send()
        {
            if (sayInterface == null)
            {
                // With no target, nothing is sent and the box keeps its content.
                return;
            }
            List<string> pictures = new List<string>();
            string content = BuildContent(pictures);
            if (!sayInterface.Say(content))
            {
                // A refused message leaves the box, the screenshot file and the user as they are,
                // so the user can send again.
                return;
            }
            ChatPanel chatPanel = sayInterface as ChatPanel;
            // Only a ChatPanel target stores pictures; other targets get just the text.
            if (chatPanel != null && pictures.Count > 0)
            {
                UserInfo to = captureUser;
                if (to == null && chatPanel.CurrentChatTarget != null)
                {
                    to = chatPanel.CurrentChatTarget.UserInfo;
                }
                if (to != null)
                {
                    // Keeps a copy of each sent picture under the chat's picture folder.
                    foreach (string picture in pictures)
                    {
                        chatPanel.GetImageFromBase64(picture, 1, KChatMainWnd.MainWnd.KchatConnection.MyJID, to.Jid);
                    }
                }
            }
            tbContent.Document.Blocks.Clear();
            captureFile = null;
            captureUser = null;
        }

        private string BuildContent(List<string> pictures)
        {
            List<string> pieces = new List<string>();
            StringBuilder text = new StringBuilder();
            // Blocks that aren't paragraphs are skipped, and each paragraph after buffered text
            // starts with "\n".
            foreach (Block block in tbContent.Document.Blocks)
            {
                Paragraph paragraph = block as Paragraph;
                if (paragraph == null)
                {
                    continue;
                }
                // After an image flushed the buffer, the next paragraph gets no leading newline:
                // "a", a picture, then a paragraph "b" give "a&<@A...&b".
                if (text.Length > 0)
                {
                    text.Append("\n");
                }
                foreach (Inline inline in paragraph.Inlines)
                {
                    if (inline is Run)
                    {
                        text.Append(((Run)inline).Text);
                    }
                    else if (inline is LineBreak)
                    {
                        text.Append("\n");
                    }
                    else if (inline is InlineUIContainer && ((InlineUIContainer)inline).Child is Image)
                    {
                        // Text so far is flushed as its own piece to keep the order: "hi", the
                        // emoticon 3.png, then "!" give "hi&#(3)#&!".
                        if (text.Length > 0)
                        {
                            pieces.Add(text.ToString());
                            text.Clear();
                        }
                        pieces.Add(ImagePiece((Image)((InlineUIContainer)inline).Child, pictures));
                    }
                }
            }
            if (text.Length > 0)
            {
                pieces.Add(text.ToString());
            }
            // An empty box gives an empty string, since joining no pieces yields "".
            return string.Join("&", pieces);
        }

        /// <summary>
        /// An emoticon is known by its file in the Face folder; any other image is a picture.
        /// </summary>
        private string ImagePiece(Image image, List<string> pictures)
        {
            BitmapImage bitmapImage = image.Source as BitmapImage;
            // Only a BitmapImage loaded from a local file has a path; pasted or in-memory images
            // give null and are re-encoded below.
            string file = bitmapImage != null && bitmapImage.UriSource != null && bitmapImage.UriSource.IsFile
                ? bitmapImage.UriSource.LocalPath : null;
            if (file != null && file.StartsWith(faceFolder, StringComparison.OrdinalIgnoreCase))
            {
                // Face\12.gif becomes "#(12)#".
                return "#(" + Path.GetFileNameWithoutExtension(file) + ")#";
            }
            byte[] jpeg;
            if (file != null && string.Equals(file, captureFile, StringComparison.OrdinalIgnoreCase))
            {
                // The screenshot file is already a JPEG.
                jpeg = File.ReadAllBytes(file);
            }
            else
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                // Any other image is encoded from its bitmap source as a new JPEG.
                encoder.Frames.Add(BitmapFrame.Create((System.Windows.Media.Imaging.BitmapSource)image.Source));
                using (MemoryStream ms = new MemoryStream())
                {
                    encoder.Save(ms);
                    jpeg = ms.ToArray();
                }
            }
            string base64 = Convert.ToBase64String(jpeg);
            // The same base64 goes into pictures for Send and into the piece after the "<@A"
            // marker.
            pictures.Add(base64);
            return "<@A" + base64;
        }
    }
}
