/*
 * Shows one contact group as a header with an online/total count and a collapsible list of user
 * bars. The counts are recomputed from the observable collection whenever it changes, and bindings
 * are told through property change notifications. Lookup and removal share one lock object.
 * Removal runs synchronously on the application dispatcher so that its result is known when it
 * returns.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using System.ComponentModel;
using System.Collections.ObjectModel;

using agsXMPP;

namespace KChat
{
    /// <summary>
    /// Interaction logic for GroupBar.xaml
    /// </summary>
    public partial class GroupBar : UserControl,INotifyPropertyChanged
    {

        private Object lockObject = new Object();
        
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        private string groupName;
        public  string GroupName
        {
            get { return groupName; }
            set {
                groupName = value;
                OnPropertyChanged("GroupName");
            }
        }
        private int onlineCount;
        /// <summary>
        /// The setter raises a change for CountString rather than for this property, so only
        /// bindings on the combined text refresh.
        /// </summary>
        public  int OnlineCount         
            { 
                get { return onlineCount; }
                set { 
                    onlineCount = value;
                    OnPropertyChanged("CountString");
                } 
            }
        private int totalCount;
        public  int TotalCount         
            {
                get { return totalCount; }
                set {
                    totalCount = value;
                    OnPropertyChanged("CountString");
                }
            }


        public string CountString
        {
            // For example, 3 and 10 give "(3/10)".
            get { return "(" + onlineCount.ToString() + "/" + totalCount.ToString() + ")"; }
        }



        public  ObservableCollection<UserBar> UserBarCollection{
            get{ return userBarCollection; }
            set{ userBarCollection = value; } 
        }

        private ObservableCollection<UserBar> userBarCollection = new ObservableCollection<UserBar>();


        public GroupBar(string aGroupName)
        {
            InitializeComponent();
            // The fields are set directly, so the constructor raises no change notifications.
            onlineCount = 0;
            totalCount = 0;
            groupName = aGroupName;      
            SetFriendsPanelVisibility(); 
            // The header counts follow the collection, so every add, removal and re-sort recounts them.
            userBarCollection.CollectionChanged += (sender, e) =>
            {
                // A user counts as online only when IsOnline equals the string "0".
                OnlineCount = userBarCollection.Count(p => p.UserInfo.IsOnline == "0");
                TotalCount = userBarCollection.Count;
            };
        }

        public void AddUserBar(UserBar userBar)
        {
            userBarCollection.Add(userBar);
        }
                

        private void toggleBtn_Checked(object sender, RoutedEventArgs e)
        {
            SetFriendsPanelVisibility();
        }

        /// <summary>
        /// Returns null for a null jid, when no bar matches, or when an exception is caught and
        /// logged.
        /// </summary>
        public UserBar ContainsUser(Jid jid)
        {
            UserBar userBar = null;
            if (jid == null)
            {
                return userBar;
            }
            lock(lockObject)
            {
                try
                {
                    foreach (UserBar cUser in userBarCollection)
                    {
                        // The user info for the jid is looked up again on each pass and compared
                        // with each bar's UserInfo.
                        if (cUser.UserInfo.Equals(UserManager.GetUserInfo(jid)))
                        {
                            userBar = cUser;
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    BrarozaCommon.Util.Log("exception:" + e.Message);
                    BrarozaCommon.Util.Log(e.StackTrace);
                }
            }
            return userBar;
        }
   
        /// <summary>
        /// Only the first bar whose Jid matches is removed. The result is false when there is no
        /// match, no current application, or an exception.
        /// </summary>
        public bool RemoveUser(Jid jid)
        {
            if (jid == null)
            {
                return false;
            }
            bool bret = false;
            if (Application.Current != null)
            {
                Action action = new Action(
                () =>
                {
                    int i = 0;
                    UserBar curUserBar = null;
                    // This is the same lock as in ContainsUser, so a removal can't interleave with
                    // a lookup that takes the lock.
                    lock(lockObject)
                    {
                        try
                        {
                            for (i = 0; i < userBarCollection.Count; i++)
                            {
                                curUserBar = userBarCollection[i];
                                if (curUserBar.UserInfo.Jid.Equals(jid))
                                {
                                    // RemoveAt raises CollectionChanged, which recounts the header
                                    // totals.
                                    userBarCollection.RemoveAt(i);
                                    bret = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            BrarozaCommon.Util.Log("exception:" + e.Message);
                            BrarozaCommon.Util.Log(e.StackTrace);
                        }
                    }
                });
                // Invoke blocks until the action has run, so bret is set before it is returned.
                Application.Current.Dispatcher.Invoke(action); 
            }
            return bret;
        }
     

        private void SetFriendsPanelVisibility()
        {
            // IsChecked is a nullable bool, and comparing with true treats null as unchecked.
            if (toggleBtn.IsChecked==true)
            {
                friendItemControl.Visibility = Visibility.Visible;
            }
            else
            {
                friendItemControl.Visibility = Visibility.Collapsed;
            }

        }
    }
}
