namespace Jallevex.ExtendPort.Data.WorkflowCall
{
    #region 上传文件

    /// <summary>
    /// 上传文件
    /// </summary>
    public class DrasaNexUploadFileRequest : DrasaNexAbstractRequest
    {
        /// <summary>
        /// 上传文件的HTTP链接
        /// </summary>
        public string uploadFile { get; set; }
    }

    #endregion 上传文件
}
