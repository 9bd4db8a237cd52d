/*
 * Holds one settable web address for the management system, defaulting to an empty string.
 */
namespace Jallevex.ExtendPort.Data
{
    public class WebUrlConfig
    {
        /// <summary>
        /// 管理系统WebUrl
        /// </summary>
        private string _ManageUrl = "";
        /// <summary>
        /// 管理系统WebUrl
        /// </summary>
        public string ManageUrl
        {
            get { return _ManageUrl; }
            set { _ManageUrl = value; }
        }
    }
}
