/*
 * Holds one progress report for a file upload or download: a status code, a progress value and a
 * message, all set by the constructor and writable afterward.
 */
namespace dravaza.sdk.win
{
    public class IMFileProgress
    {
        public IMFileProgress(int status, long progress, string msg)
        {
            Status = status;
            Value = progress;
            Message = msg;
        }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// 错误代号
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// 上传/下载百分比，不限制大小
        /// </summary>
        public long Value { get; set; }
    }
}
