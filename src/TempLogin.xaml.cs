/*
 * Copies the typed username and password into public fields, then closes the window hosting this
 * control, so a caller reads both fields after that window has closed.
 */
using System.Windows;
using System.Windows.Controls;
using BrarozaCommon;

namespace KChat
{
    /// <summary>
    /// TempLogin.xaml 的交互逻辑
    /// </summary>
    public partial class TempLogin : UserControl
    {
        public string username;
        public string password;

        public TempLogin()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            username = this.textBox1.Text;
            password = this.passwordBox1.Password;
            Window parent = this.Parent as Window;
            parent.Close();
        }
    }
}
