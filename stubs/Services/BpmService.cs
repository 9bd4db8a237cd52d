// Stand-in for the BPM system's warehouse in/out web service (route bpm/, InAndOutDataServiceService,
// SOAP document/literal, namespace http://service.inandoutdata.webservice.draratix.com/):
// Set_InAndOutData takes one budget subject's in (leixing 0) or out (1) amounts of a period with
// their detail lines and answers an inAndOutDataResult whose resultResponseBean.state is "00" when
// it took them (message: the number it gave) and "01" with desc and message otherwise. It keeps what
// it took; it refuses a call without user, source or target system, budget subject, detail lines, a
// period of dates in order, an in call without tax number, a line without subject, a taxed line
// whose amounts do not add up (tax-inclusive = net + tax), and a subject, tax number and kind already
// taken for the same period.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;

namespace ServiceStandIns
{
    public class BpmService : IOutsideSystem
    {
        public const string Ns = "http://service.inandoutdata.webservice.draratix.com/";

        public string Name { get { return "bpm"; } }

        /// <summary>One call as it came: its fields and detail lines (each a field table).</summary>
        public class Push
        {
            public Dictionary<string, string> Fields = new Dictionary<string, string>();
            public List<Dictionary<string, string>> Details = new List<Dictionary<string, string>>();
            /// <summary>The number given when it was taken, else null.</summary>
            public string Number;
        }

        /// <summary>The pushes taken, in order.</summary>
        public List<Push> Taken { get; } = new List<Push>();

        /// <summary>Every push received, taken or not.</summary>
        public List<Push> Calls { get; } = new List<Push>();

        public void Answer(ServiceRequest request)
        {
            SoapCall call = SoapCall.Parse(request.Body);
            if (call == null || call.Namespace != Ns || call.Method != "Set_InAndOutData")
            {
                request.Status = 500;
                request.Reply = Soap.Fault("Client", "unknown operation");
                return;
            }
            var push = new Push();
            foreach (XmlNode n in call.Element.ChildNodes)
            {
                if (!(n is XmlElement e)) continue;
                if (e.LocalName == "inAndOutDataDetail")
                    push.Details.Add(e.ChildNodes.OfType<XmlElement>().ToDictionary(d => d.LocalName, d => d.InnerText));
                else push.Fields[e.LocalName] = e.InnerText;
            }
            lock (Taken)
            {
                Calls.Add(push);
                string refusal = Check(push);
                if (refusal != null) { request.Reply = Reply("01", refusal, "推送失败"); return; }
                push.Number = "BPM-" + (Taken.Count + 1).ToString("0000");
                Taken.Add(push);
                request.Reply = Reply("00", "推送成功", push.Number);
            }
        }

        string Check(Push push)
        {
            string F(string name) { push.Fields.TryGetValue(name, out string v); return v ?? ""; }
            foreach (string field in new[] { "username", "sourcesystem", "targetsystem", "yusuanzhutibianhao" })
                if (F(field) == "") return field + "不能为空";
            if (F("leixing") != "0" && F("leixing") != "1") return "leixing只能是0或1";
            if (F("leixing") == "0" && F("nsrsbh") == "") return "入库数据的纳税人识别号不能为空";
            if (!DateTime.TryParse(F("kaishishijian"), out DateTime begin) || !DateTime.TryParse(F("jieshushijian"), out DateTime end) || end < begin) return "受益期间错误";
            if (push.Details.Count == 0) return "没有明细";
            foreach (var d in push.Details)
            {
                d.TryGetValue("keMuBianHao", out string subject);
                if (string.IsNullOrEmpty(subject)) return "明细科目编号不能为空";
                decimal gross = Amount(d, "hanShuiJinE"), net = Amount(d, "buHanShuiJinE"), tax = Amount(d, "shuiJin");
                if (F("leixing") == "0" && Math.Abs(gross - net - tax) > 0.01m) return "科目" + subject + "含税金额不等于不含税金额加税金";
            }
            if (Taken.Any(t => t.Fields["yusuanzhutibianhao"] == F("yusuanzhutibianhao") && t.Fields["nsrsbh"] == F("nsrsbh") && t.Fields["leixing"] == F("leixing") && t.Fields["kaishishijian"] == F("kaishishijian")))
                return "预算主体" + F("yusuanzhutibianhao") + "本期数据已推送";
            return null;
        }

        static decimal Amount(Dictionary<string, string> detail, string name)
        {
            detail.TryGetValue(name, out string text);
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? d : 0m;
        }

        static string Reply(string state, string desc, string message)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapCall.EnvelopeNs + "\"><soap:Body>"
                + "<ns2:Set_InAndOutDataResponse xmlns:ns2=\"" + Ns + "\"><return>"
                + "<resultResponseBean><desc>" + SecurityElement.Escape(desc) + "</desc><message>" + SecurityElement.Escape(message) + "</message><state>" + state + "</state></resultResponseBean>"
                + "</return></ns2:Set_InAndOutDataResponse></soap:Body></soap:Envelope>";
        }
    }
}
