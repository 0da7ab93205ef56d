namespace KChat
{
    /// <summary>
    /// 发送输入框的内容（聊天、微博、评论）
    /// </summary>
    public interface ISay
    {
        /// <summary>
        /// Returns true when the content was taken, so the input box can be cleared.
        /// </summary>
        bool Say(string content);
    }
}
