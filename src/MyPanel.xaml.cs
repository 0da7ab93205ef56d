/*
 * Shows and edits the signed-in user's own vCard. On load, if a non-guest user is signed in,
 * SearchUser sends a vCard get through the main window's connection. ShowResult then fills in the
 * nickname, avatar and signature on the UI thread and keeps the avatar's base64 text in Tu.
 * Edit_Click swaps the view grids for the edit grids and copies the shown values across, and
 * picking a thumbnail from the picture library sets filename. Save_Click builds a vCard set from
 * either that file or the stored Tu avatar, sends it, returns to the view grids and queries the
 * vCard again.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using agsXMPP.protocol.iq.vcard;
using System.Drawing;
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using BrarozaCommon;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using KChat;

namespace KChat
{
    public partial class MyPanel : UserControl
    {
        private KChatMainWnd kchat;
        private UserInfo  user;
        /// <summary>
        /// Base64 avatar text from the last vCard response; it is kept across queries, and
        /// Save_Click reuses it when no library picture is picked.
        /// </summary>
        string Tu = "" ;
        /// <summary>
        /// Path of the picked _L.jpg thumbnail; it stays empty until ShowPhoto runs and decides
        /// which branch Save_Click takes.
        /// </summary>
        string filename = "";
        /// <summary>
        /// One shared 3x scale for every library item, so a 24-pixel thumbnail shows at 72 pixels;
        /// changing it rescales all items.
        /// </summary>
        ScaleTransform st = new ScaleTransform(3, 3);
        private System.Windows.Media.ImageSource imasource;

        public MyPanel(KChatMainWnd akchat)
        {
            this.InitializeComponent();
            this.kchat = akchat;
            YuanGrid.Visibility = Visibility.Visible;
            BianjiGrid.Visibility = Visibility.Hidden;
            InforGrid.Visibility = Visibility.Visible;
            InBianJiGrid.Visibility = Visibility.Hidden;
            AddPhotosInFolder(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "Plugins\\KChat\\Picture");
        }

        /// <summary>
        /// Null when no main window was given; SearchUser and Save_Click need it to be non-null.
        /// </summary>
        private KChatConnection connection
        {
            get
            {
                if (kchat != null)
                    return kchat.KchatConnection;
                return null;
            }
        }

        public void SearchUser()
        {
            VcardIq vcardIq = new VcardIq(IqType.get);
            // ShowResult marshals to the UI dispatcher itself, so the thread the reply arrives on
            // does not matter.
            connection.IqGrabber.SendIq(vcardIq, new IqCB(ShowResult), null);
        }


        /// <summary>
        /// 自动登录之前清除 当前信息
        /// </summary>
        public void Clear()
        {
            // Only the visible fields are reset; Tu and filename keep their values.
            phone.Text = "";
            NikName.Text = "";
            ima.Source = null;
            TeLiphone.Text="";
            NiName.Text = "";
            imag.Source = null;
            Edit.IsEnabled = false;
            Notess.Text = "";
            Notess1.Text = "";
        }

        /// <summary>
        /// 展示搜索结果
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="iq"></param>
        /// <param name="data"></param>
        private void ShowResult(object sender, IQ iq, object data)
        {
            if (Application.Current != null)
            {
                Dispatcher dispatcher = Application.Current.Dispatcher;
                dispatcher.Invoke(new Action(() =>
                {
                    // The vCard is read by searching the raw XML text, not by parsing it. Matches
                    // are case-sensitive, so only upper-case tag names are found, and the last
                    // occurrence of each tag wins.
                    string xml = iq.InnerXml;
                    BrarozaCommon.Util.Log(string.Format("我模块加载本人的信息：{0}", xml));
                    try
                    {
                        user = new UserInfo(iq.To);

                        string s = "";
                        string name = "未知昵称";

                        //加载昵称
                        if (xml.LastIndexOf("</NICKNAME>") != -1)
                        {
                            // Example: for <vCard><NICKNAME>Tom</NICKNAME></vCard>, s becomes
                            // <vCard><NICKNAME>Tom and the substring from index 7 is
                            // <NICKNAME>Tom. Dropping the 10 characters of <NICKNAME> leaves Tom.
                            // Without a nickname, the default name is kept.
                            s = xml.Remove(xml.LastIndexOf("</NICKNAME>"));
                        }

                        if (xml.LastIndexOf("<NICKNAME>") != -1)
                        {
                            name = s.Substring(xml.LastIndexOf("<NICKNAME>"), s.Length - xml.LastIndexOf("<NICKNAME>"));
                            name = name.Remove(0, 10);
                        }
                        BrarozaCommon.Util.Log(string.Format("昵称：{0}", name));
                        try
                        {
                            if (xml.LastIndexOf("<BINVAL>") != -1)
                            {
                                // Takes the text between the last <BINVAL> and </BINVAL>, and
                                // Substring(8) drops the 8-character opening tag. Tu is
                                // overwritten only when a BINVAL is present.
                                Tu = xml.Substring(xml.LastIndexOf("<BINVAL>"));
                                Tu = Tu.Remove(Tu.LastIndexOf("</BINVAL>"));
                                Tu = Tu.Substring(8);
                                // If decoding fails, GetImageFromBase64 returns null and so does
                                // ChangeBitmapToImageSource, and the avatar falls back to
                                // online.png.
                                ima.Source = ChangeBitmapToImageSource(GetImageFromBase64(Tu)) ?? new BitmapImage(new Uri("pack://application:,,,/KChat;component/Image/online.png", UriKind.RelativeOrAbsolute));
                                ima.Stretch = Stretch.None;
                                BrarozaCommon.Util.Log(string.Format("头像信息：{0}", Tu));
                            }
                            else
                            {
                                Uri uri = new Uri("pack://application:,,,/KChat;component/Image/online.png", UriKind.RelativeOrAbsolute);
                                ima.Source = new BitmapImage(uri);
                                ima.Stretch = Stretch.None;
                            }
                        }
                        catch (Exception bn)
                        {
                            // Any failure while reading the avatar falls back to the built-in
                            // image and does not stop the signature from loading.
                            Uri uri = new Uri("pack://application:,,,/KChat;component/Image/online.png", UriKind.RelativeOrAbsolute);
                            ima.Source = new BitmapImage(uri);
                            ima.Stretch = Stretch.None;
                        }

                        //加载个性签名
                        string c = "";
                        // Same extraction for the signature, where Substring(7) drops <LABEL>;
                        // without a LABEL the signature is empty.
                        if (xml.LastIndexOf("<LABEL>") != -1)
                        {
                            c = xml.Substring(xml.LastIndexOf("<LABEL>"));
                            c = c.Remove(c.LastIndexOf("</LABEL>"));
                            c = c.Substring(7);
                        }

                        //将查找到的资料放在 用户的属性中
                        user.NickName = name;
                        user.Note = c;

                        NikName.Text = user.NickName;
                        Notess.Text = user.Note;
                    }
                    catch (Exception ex)
                    {
                        // A failure here leaves any fields not yet set as they were and logs the
                        // raw XML.
                        Util.Log(ex.ToString() + ": " + xml);
                    }
                }));
            }
        }

        /// <summary> 
        /// 图片格式bitmap转换为BitmapSource（WPF） 
        /// 
        /// </summary> 
        /// <param name="bitmap">图片格式Bitmap</param> 
        /// <returns>转换后的BitmapSource格式</returns> 
        public ImageSource ChangeBitmapToImageSource(Bitmap bitmap)
        {
            // The Bitmap passed in is disposed, so callers must not use it afterwards.
            if (bitmap == null)
                return null;

            // The conversion goes through a GDI HBITMAP handle, which WPF copies into a
            // BitmapSource.
            IntPtr gdibmpPtr = bitmap.GetHbitmap();//bitmap的GDI位图句柄

            ImageSource imgSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
              gdibmpPtr, IntPtr.Zero, Int32Rect.Empty,
              System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // imgSource keeps its own copy, so the GDI handle and the bitmap are released here.
            DeleteObject(gdibmpPtr);
            bitmap.Dispose();

            return imgSource;
        }

        /// <summary>
        /// Frees the handle from GetHbitmap, since GDI handles are not released by the garbage
        /// collector.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary> 
        /// Base64位图片转换
        /// </summary> 
        /// <param name="base64string">图片格式Base64字符串</param> 
        /// <returns>转换后的Bitmap格式</returns> 
        public Bitmap GetImageFromBase64(string base64string)
        {
            try
            {
                Util.Log("头像转换前信息: " + base64string);
                // Bad base64, or bytes that are not an image, end in the catch and return null.
                byte[] bytes = Convert.FromBase64String(base64string);
                // The stream is left open because a GDI+ Bitmap made from a stream needs that
                // stream for the bitmap's lifetime.
                System.IO.MemoryStream memStream = new System.IO.MemoryStream(bytes); 
                
                Bitmap bitStream = new Bitmap(memStream);
                return bitStream;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// 自动登录查询本人资料
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            //判断是否登录
            string userName = plc.API.GetUsername();
            // A missing or guest user gets a read-only panel and no vCard query.
            if (userName == null || userName == "guest")
            {
                this.Edit.IsEnabled = false;
                return;
            }
            this.Edit.IsEnabled = true;
            SearchUser();

            // The query has already been sent, but Edit is turned off again when the main window's
            // Light label shows the offline text.
            if (kchat.Light.Content.ToString() == "离线")
            {
                this.Edit.IsEnabled = false;
            }
            string phone = plc.API.GetMobile();
            this.phone.Text = phone;
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {

            this.YuanGrid.Visibility = Visibility.Hidden;
            this.BianjiGrid.Visibility = Visibility.Visible;
            this.InforGrid.Visibility = Visibility.Hidden;
            this.InBianJiGrid.Visibility = Visibility.Visible;
            // The edit fields start from the values currently shown.
            NiName.Text = NikName.Text;
            TeLiphone.Text = phone.Text;
            Notess1.Text = Notess.Text;
            imag.Source = ima.Source;
            imag.Stretch = Stretch.None;
            imasource = imag.Source;
        }

        /// <summary>
        /// 打开图片库
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void look_Click(object sender, RoutedEventArgs e)
        {
            // Clearing first keeps items from being listed twice, since the constructor already
            // filled the list.
            pictureBox.Items.Clear();
            AddPhotosInFolder(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "Plugins\\KChat\\Picture");
        }

        private void ShowPhoto(bool showFixBar)
        {
            if (pictureBox.SelectedItem == null)
                return;
            // Setting filename is what makes Save_Click upload a library picture instead of the
            // current avatar.
            filename = (pictureBox.SelectedItem as System.Windows.Controls.ListBoxItem).Tag as string;
            Uri u = new Uri(filename);
            // DelayCreation defers decoding; the file's embedded thumbnail is used when the first
            // frame has one, otherwise the whole image.
            BitmapDecoder decoder = BitmapDecoder.Create(u, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
            if (decoder.Frames[0].Thumbnail != null)
                imag.Source = decoder.Frames[0].Thumbnail;
            else
                imag.Source = new BitmapImage(u);
            imag.Stretch = Stretch.None;
        }

        private void AddPhotosInFolder(string folder)
        {
            // Access and I/O errors are swallowed, leaving the list partly filled or empty; a
            // missing folder is included, because DirectoryNotFoundException is an IOException.
            try
            {
                foreach (string filename in System.IO.Directory.GetFiles(folder, "*.jpg"))
                {
                    // Only thumbnail files named with _L.jpg are listed; Save_Click later loads
                    // the same name without _L.
                    if (filename.Contains("_L.jpg"))
                    {
                        //显示有缩略图的
                        ListBoxItem li = new ListBoxItem();
                        li.Padding = new Thickness(1);
                        li.MouseLeftButtonUp += delegate { ShowPhoto(false); };
                        TransformGroup tgp = new TransformGroup();
                        tgp.Children.Add(st);
                        tgp.Children.Add(new RotateTransform());
                        li.LayoutTransform = tgp;
                        // The full path is kept in Tag for ShowPhoto.
                        li.Tag = filename;
                        System.Windows.Controls.Image im = new System.Windows.Controls.Image();
                        im.Height = 24;
                        im.Width = 24;
                        Uri u = new Uri(filename);
                        BitmapDecoder decoder = BitmapDecoder.Create(u, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
                        if (decoder.Frames[0].Thumbnail != null)
                            im.Source = decoder.Frames[0].Thumbnail;
                        else
                            im.Source = new BitmapImage(u);
                        li.Content = im;
                        pictureBox.Items.Add(li);
                    }
                }
            }
            catch (UnauthorizedAccessException e)
            {
            }
            catch (IOException e)
            {
            }
        }

        /// <summary>
        /// 编辑后保存
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // With no library picture picked, the avatar from the last vCard response is sent back
            // with the edited nickname and signature.
            if (filename == "")
            {
                if (Tu == "")
                {
                    MessageBox.Show("您未选择您需要的图片", "提示",
                       System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                   
                    return;
                }
                VcardIq iq = new VcardIq(IqType.set);
                iq.Vcard.Nickname = NiName.Text;
                System.Drawing.Image img = this.Base64StringToImage(Tu);
                // Avatar text that does not decode counts as no avatar.
                if (img == null)
                {
                    MessageBox.Show("您未选择您需要的图片", "提示",
                       System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    return;
                }
                agsXMPP.protocol.iq.vcard.Photo pic = new Photo();
                pic.SetImage(img, System.Drawing.Imaging.ImageFormat.Jpeg);
                iq.Vcard.Photo = pic;

                // The signature travels as an extra LABEL child of the vCard, the element
                // ShowResult reads. More than 40 characters after trimming cancels the save
                // without sending.
                Element label = new Element("LABEL");
                label.Value = Notess1.Text.Trim();
                if (label.Value.Length > 40)
                {
                    MessageBox.Show("签名信息请保持在40字以内", "提示",
                       System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    return;
                }
                iq.Vcard.AddChild(label);

                // No reply callback is given, so a failed save is not reported here; the
                // SearchUser call at the end shows what the server holds.
                connection.IqGrabber.SendIq(iq);

                InBianJiGrid.Visibility = System.Windows.Visibility.Hidden;
                InforGrid.Visibility = System.Windows.Visibility.Visible;
                YuanGrid.Visibility = System.Windows.Visibility.Visible;
                BianjiGrid.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                // Turns the thumbnail path into the full image path by removing the two characters
                // before .jpg, so cat_L.jpg becomes cat.jpg.
                string im = filename.Remove(filename.Length-6, 2);
                FileInfo info = new FileInfo(im);
                
                // The full image must be at most 3000 bytes; FileInfo.Length throws if that file
                // does not exist.
                if (info.Length> 3000)
                {
                    MessageBox.Show("请您选择3K以内的图片", "提示",
                       System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    return;
                }
                else
                {
                    VcardIq iq = new VcardIq(IqType.set);
                    iq.Vcard.Nickname = NiName.Text;
                    // FromFile keeps the file locked until Dispose, which runs once the photo has
                    // been encoded.
                    System.Drawing.Image img = System.Drawing.Image.FromFile(im);
                    agsXMPP.protocol.iq.vcard.Photo pic = new Photo();
                    pic.SetImage(img, System.Drawing.Imaging.ImageFormat.Jpeg);
                    img.Dispose();
                    iq.Vcard.Photo = pic;

                    Element label = new Element("LABEL");
                    label.Value = Notess1.Text.Trim();
                    if (label.Value.Length > 40)
                    {
                        MessageBox.Show("签名信息请保持在40字以内", "提示",
                           System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);

                        return;
                    }
                    iq.Vcard.AddChild(label);

                    connection.IqGrabber.SendIq(iq);

                    InBianJiGrid.Visibility = System.Windows.Visibility.Hidden;
                    InforGrid.Visibility = System.Windows.Visibility.Visible;
                    YuanGrid.Visibility = System.Windows.Visibility.Visible;
                    BianjiGrid.Visibility = System.Windows.Visibility.Hidden;
                }
            }
            // Reached only after a vCard was sent, since every rejected case returns earlier;
            // re-querying refreshes the shown profile and Tu.
            SearchUser();
        }


        /// <summary>
        /// Decodes the same way as GetImageFromBase64 but logs the failure reason instead of the
        /// input text.
        /// </summary>
        private System.Drawing.Bitmap Base64StringToImage(string base64string)
        {
            try
            {
                byte[] arr = Convert.FromBase64String(base64string);
                System.IO.MemoryStream ms = new System.IO.MemoryStream(arr);
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(ms);

                return bmp;
            }
            catch (Exception ex)
            {
                BrarozaCommon.Util.Log("我的头像 Base64StringToImage 失/nException：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Cancels editing by returning to the view grids without sending; the edit fields keep
        /// their text until the next Edit_Click.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            YuanGrid.Visibility = Visibility.Visible;
            BianjiGrid.Visibility = Visibility.Hidden;
            InforGrid.Visibility = Visibility.Visible;
            InBianJiGrid.Visibility = Visibility.Hidden;
        }
    }
}
