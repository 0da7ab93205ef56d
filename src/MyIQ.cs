namespace KChat
{
    /// <summary>
    /// An IQ built by hand; AskForVcards fills in From, Type and the query.
    /// </summary>
    public class MyIQ : agsXMPP.protocol.client.IQ
    {
    }
}
