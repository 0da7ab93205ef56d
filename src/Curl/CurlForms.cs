using System;

namespace KChat.Curl
{    
    /// <summary>
    /// Pairs one form option with its value for a multipart upload.
    /// </summary>
    public sealed class CurlForms
    {
        /// <summary>
        /// 配置一个http post 参数           
        /// </summary>
        public CURLformoption opt;
        /// <summary>
        /// 多块上传时的参数值
        /// </summary>
        public Object val;
    }
}
