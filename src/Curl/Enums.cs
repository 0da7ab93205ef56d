namespace KChat.Curl
{
    /// <summary>
    /// The libcurl options in use, with libcurl's own numbers.
    /// </summary>
    public enum CURLoption
    {
        CURLOPT_USERPWD = 10005,
        CURLOPT_URL = 10002,
        CURLOPT_WRITEFUNCTION = 20011,
        CURLOPT_READFUNCTION = 20012,
        CURLOPT_POSTFIELDS = 10015,
        CURLOPT_USERAGENT = 10018,
        CURLOPT_HTTPHEADER = 10023,
        CURLOPT_POST = 47,
        CURLOPT_FOLLOWLOCATION = 52
    }

    /// <summary>
    /// libcurl's result code; any other value is an error number.
    /// </summary>
    public enum CURLcode
    {
        CURLE_OK = 0
    }

    /// <summary>
    /// The kind of a multi-interface message (MultiInfo).
    /// </summary>
    public enum CURLMSG
    {
    }

    /// <summary>
    /// A multipart form option (CurlForms).
    /// </summary>
    public enum CURLformoption
    {
    }
}
