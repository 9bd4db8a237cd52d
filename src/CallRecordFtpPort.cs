/*
 * Returns the server's call-recording FTP settings to a caller as a Hashtable. The configuration
 * is reloaded through BaseFunc.LoadCallRecordConfig before BaseFunc.Recordconfig is read. Success
 * 1 comes with the address, port, credentials and directory, while Success 0 comes with a Message
 * instead.
 */
using System;
using System.Collections;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Framework;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.BaseSystem.BaseInfo;
using Jallevex.BusinessObject;
using Jallevex.Common;

namespace Jallevex.ExtendPort.Data
{
    class CallRecordFtpPort : RuntimeBusiLogic
    {
        public Hashtable GetCallRecordConfig()
        {
            Hashtable htResult = new Hashtable();
            try
            {
                BaseFunc.LoadCallRecordConfig();
                if (BaseFunc.Recordconfig == null)
                {
                    htResult["Success"] = 0;
                    htResult["Message"] = (string.Format("获取电话录音错误：服务端未配置"));
                }
                else
                {
                    htResult["Success"] = 1;
                    htResult["FtpServerIP"] = BaseFunc.Recordconfig.FtpServerIP;
                    htResult["Port"] = BaseFunc.Recordconfig.Port;
                    htResult["FtpUserName"] = BaseFunc.Recordconfig.FtpUserName;
                    htResult["FtpPassWord"] = BaseFunc.Recordconfig.FtpPassWord;
                    htResult["Dir"] = BaseFunc.Recordconfig.Dir;
                }

            }
            catch (Exception ex)
            {
                // Any exception from loading or reading the configuration is reported as Success 0
                // with its message rather than being thrown to the caller.
                htResult["Success"] = 0;
                htResult["Message"] = ex.Message;
            }
            return htResult;
        }
   }
}
