/*
 * An immutable chat history entry holding sender JID, text and time, all set once in the
 * constructor.
 */
using System;

namespace KChat
{
    /// <summary>
    /// 一条聊天记录
    /// </summary>
    public class HistoryMsg
    {
        public HistoryMsg(agsXMPP.Jid aSender, string aMessage, DateTime aTime)
        {
            Sender = aSender;
            Message = aMessage;
            Time = aTime;
        }

        public agsXMPP.Jid Sender { get; }
        public string Message { get; }
        public DateTime Time { get; }
    }
}
