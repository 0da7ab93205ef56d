/*
 * A WPF panel that shows a feed of status posts and sends new posts through the main window's blog
 * manager. The constructor registers the panel as the input panel's ISay target, so submitted text
 * reaches Say, which passes it to KBlogManager.Issue. Update runs on the application dispatcher
 * and either replaces the shown posts or adds new ones above them. The mouse handlers set the
 * scroll viewer's Tag to 1 or 0 depending on whether the content overflows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace KChat
{
    /// <summary>
    /// IssuePanel.xaml 的交互逻辑
    /// </summary>
    public partial class IssuePanel : UserControl, ISay
    {
        private KChatMainWnd kChat;

        public IssuePanel(KChatMainWnd aKChat)
        {
            InitializeComponent();
            inputPanel1.SayInterface = this;
            kChat = aKChat;
        }

        /// <summary>
        /// The content needs scrolling only when its full height (ExtentHeight) is greater than the
        /// visible height (ViewportHeight); equal heights count as fitting.
        /// </summary>
        private bool NeedShowScrollBar()
        {
            if (scrollViewer.ExtentHeight > scrollViewer.ViewportHeight)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// show scrollbar when mouse enter the activivtyPanelScrollViewer range
        /// </summary>
        private void scrollViewer_MouseEnter(object sender, MouseEventArgs e)
        {
            if (NeedShowScrollBar())
            {
                scrollViewer.Tag = 1;
            }
            else
            {
                scrollViewer.Tag = 0;
            }

        }

        /// <summary>
        /// hide scrollbar when mouse leave the activivtyPanelScrollViewer range
        /// </summary>
        private void scrollViewer_MouseLeave(object sender, MouseEventArgs e)
        {
            scrollViewer.Tag = 0;
        }

        /// <summary>
        /// send user blog
        /// </summary>
        public bool Say(string content)
        {
            BrarozaCommon.Util.Log(content);
            if (null != kChat.KBlogManager)
            {
                return kChat.KBlogManager.Issue(content);
            }

            // With no blog manager nothing is posted, so the text stays in the input box.
            return false;
        }


        /// <summary>
        /// update Issuepanel's content
        /// </summary>
        public void Update(List<Status> statusList, bool bAdded)
        {
            // With no running application there is no dispatcher, so the update is dropped
            // silently.
            if (Application.Current == null)
            {
                return;
            }

            Action action = () =>
                {
                    // False means a full refresh that clears existing blocks; true keeps them and
                    // adds the new ones above.
                    if (bAdded == false)
                    {
                        issueContentStackPanel.Children.Clear();
                    }
                    BrarozaCommon.Util.Log("statusList 个数为:" + statusList.Count);

                    // The loop walks backwards and inserts each block at index 0, so the posts
                    // keep the list's order at the top of the panel. For [A,B,C]: C, then B above
                    // it, then A, giving A,B,C.
                    for (int i = statusList.Count - 1; i >= 0; i--)
                    {
                        BrarozaCommon.Util.Log("i=" + i);
                        StatusBlock sb = new StatusBlock();
                        //首先初始化blog，否则不存在第一条的block。
                        if ((statusList[i].Replyid == "") || (statusList[i].Replyid == null)) //对于新的blog添加，有id无replyid
                        {
                            BrarozaCommon.Util.Log("传递值：" + statusList[i].Text);
                            // A post whose SetInfo returns false is skipped and never shown.
                            if (sb.SetInfo(statusList[i]))
                            {
                                BrarozaCommon.Util.Log(statusList[i].ToString());
                                issueContentStackPanel.Children.Insert(0, sb);
                            }
                        }

                    }
                };

            System.Windows.Threading.Dispatcher dispatcher = Application.Current.Dispatcher;

            // Invoke is synchronous, so Update returns only after the UI thread has rebuilt the
            // panel.
            dispatcher.Invoke(action);
        }
    }
}
