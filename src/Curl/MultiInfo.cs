/*
 * Carries one completion message from a multi handle: the message kind, the Easy handle it
 * concerns and its result code, all set once at construction and only read afterwards.
 */
namespace KChat.Curl {
    public sealed class MultiInfo {
        private CURLMSG m_msg;
        private Easy m_easy;
        private CURLcode m_result;

        internal MultiInfo(CURLMSG msg, Easy easy, CURLcode result) {
            m_msg = msg;
            m_easy = easy;
            m_result = result;
        }

        public CURLMSG Msg {
            get { return m_msg; }
        }

        public Easy EasyHandle {
            get { return m_easy; }
        }

        public CURLcode Result {
            get { return m_result; }
        }
    }
}
