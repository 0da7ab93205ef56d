namespace KChat.Tests
{
    /// <summary>
    /// The servers tests/run.sh starts, where src/setting/config.xml points.
    /// </summary>
    static class Servers
    {
        public const string XmppIp = "127.0.0.1";
        public const int XmppPort = 5222;
        public const string KBlogUrl = "http://127.0.0.1:8089/";
    }
}
