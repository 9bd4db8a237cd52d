/*
 * Carries the content of one push message. SendPushMsg fills it and sends it inside a list to the
 * remote PusWeChatMsg method. Any property that the chosen SendMsgType does not set stays null, or
 * 0 for the numeric ones.
 */
namespace Jallevex.ExtendPort.Data.WeChatSendMsg
{
    /// <summary>
    /// 推送消息内容
    /// </summary>
    public class SendMsgModel
    {
        public string title
        {
            get;
            set;
        }

        public string Schedule
        {
            get;
            set;
        }

        public string address
        {
            get;
            set;
        }

        public string Customer
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the summed amount as text, with two decimals and a yuan suffix.
        /// </summary>
        public string fee
        {
            get;
            set;
        }

        public string BillNo
        {
            get;
            set;
        }

        public string Date
        {
            get;
            set;
        }

        public string note
        {
            get;
            set;
        }

        public string url
        {
            get;
            set;
        }

        public string client_code
        {
            get;
            set;
        }

        /// <summary>
        /// Only contract-expiry messages (type 1) set this property.
        /// </summary>
        public string EndDate
        {
            get;
            set;
        }

        public int EntityID
        {
            get;
            set;
        }

        /// <summary>
        /// Holds DateTime.Now.Ticks from the moment the message was built.
        /// </summary>
        public long det_id
        {
            get;
            set;
        }
    }
}
