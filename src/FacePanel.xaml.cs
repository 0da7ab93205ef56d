/*
 * Builds a clickable grid of 125 face images loaded from the Face folder under the application
 * base, and tags each image with a #(n)# code. Clicking a face loads the same picture again and
 * inserts it at the caret of the main window's chat input box. It then hides the hosting window
 * and sets statu to 1, which getstatu and setstatu expose.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BrarozaCommon;


namespace KChat
{
    public partial class FacePanel : UserControl
    {
        /// <summary>
        /// Face images are expected here as 1.png to 125.png, and the number doubles as the face
        /// code stored in each image's Tag.
        /// </summary>
        private string faceFolder = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "Plugins\\KChat\\Face\\";

        private  KChatMainWnd kChat;
        /// <summary>
        /// Becomes 1 after a face is picked; apart from that, only setstatu changes it.
        /// </summary>
        private int statu;

        public FacePanel(KChatMainWnd aKChat)
        {
            InitializeComponent();

            kChat = aKChat;

            this.LoadFace();
        }

        /// <summary>
        /// Picked faces go to the main window's chat.
        /// </summary>
        public FacePanel()
        {
            InitializeComponent();
            kChat = KChatMainWnd.MainWnd;
            this.LoadFace();
        }

        /// <summary>
        /// 滚动条的显示触发
        /// </summary>
        /// <returns></returns>
        private bool NeedShowScrollBar()
        {
            // True only when the content is taller than the visible area.
            if (scrollViewer.ExtentHeight > scrollViewer.ViewportHeight)
            {
                return true;
            }
            return false;
        }

        private void scrollViewer_MouseEnter(object sender, MouseEventArgs e)
        {
            // Tag is 1 only while the pointer is over the viewer and there is something to scroll;
            // leaving always puts it back to 0.
            if (NeedShowScrollBar())
            {
                scrollViewer.Tag = 1;
            }
            else
            {
                scrollViewer.Tag = 0;
            }
        }

        private void scrollViewer_MouseLeave(object sender, MouseEventArgs e)
        {
            scrollViewer.Tag = 0;
        }

        /// <summary>
        /// 加载本地表情
        /// </summary>
        private void LoadFace()
        {
            //获得文件路径下的图片
            Util.Log("加载本地表情");

            // Slots are filled row by row with a = j * 14 + h + 1, so row 0 holds faces 1 to 14,
            // and row 8 stops at h = 13, where a reaches 126. The break leaves only the inner
            // loop, and row 9 starts at 127, so it adds nothing, giving 125 faces.
            Image[,] image = new Image[10, 14];
            // One exception ends all loading; faces already added stay in the panel and the error
            // is only logged.
            try
            {
                for (int j = 0; j < 10; j++)
                {
                    for (int h = 0; h < 14; h++)
                    {
                        int a = j * 14 + h + 1;
                        if (a >= 126)
                            break;
                        image[j, h] = new Image();
                        image[j, h].Height = image[j, h].Width = 24;
                        Uri uri = new Uri(faceFolder + a + ".png");
                        image[j, h].Source = new BitmapImage(uri);
                        image[j, h].Tag = "#(" + a + ")#";
                        image[j, h].MouseLeftButtonDown += new MouseButtonEventHandler(InputPanel_MouseLeftButtonDown);
                        PictuPanel.Children.Add(image[j, h]);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.Log(ex.ToString());
            }

        }

        public int getstatu()
        {
            return statu;
        }
        public void setstatu(int j)
        {
            statu = j;
        }

        private void InputPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Util.Log("选择需要发送的表情");
            Image image = sender as Image;
            // The face number is recovered from the Tag by stripping #( and )#, so #(37)# gives
            // 37.png.
            Uri uri = new Uri(faceFolder + image.Tag.ToString().Replace("#(", string.Empty).Replace(")#", string.Empty) + ".png");
            Image im = new Image();
            BitmapImage bitImage = new BitmapImage(uri);
            // The inserted copy takes the bitmap's own size rather than the 24-pixel grid size.
            im.Width = bitImage.Width;
            im.Height = bitImage.Height;
            im.Source = bitImage;
            // The range starts at the caret, so the face lands where the user is typing.
            TextRange textRange = new TextRange(kChat.chatPanel.inputPanel1.tbContent.CaretPosition, kChat.chatPanel.inputPanel1.tbContent.Document.ContentEnd);
            new InlineUIContainer(im, textRange.Start);

            // The panel must sit directly in a Window; any other parent makes this cast throw.
            Window window = (Window)this.Parent;
            window.Visibility = System.Windows.Visibility.Hidden;

            statu = 1;
               
        }
    }
}
