// Stand-in for the Kingdee EAS share centre web service WSCostSharingFacadeSrvProxyService
// (namespace http://webservice.app.ws.cmhk.eas.kingdee.com): SOAP 1.1 RPC/encoded, one JSON string
// in (<data>) and one out (<METHODReturn>), either plain or AES-encrypted with username/password in
// the SOAP header. The vouchers, bills, suppliers and banks it holds at the start come from the data
// file's "outside" section "eas" (Load); it keeps those it is sent, and every call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>A bank branch as EAS exports it (the JSON of the client's easBeBank).</summary>
    public class EasBank
    {
        [JsonProperty("内码")] public string InternalCode { get; set; }
        [JsonProperty("行名")] public string Name { get; set; }
        [JsonProperty("行号")] public string Number { get; set; }
        [JsonProperty("省份")] public string Province { get; set; }
        [JsonProperty("市县")] public string City { get; set; }
        [JsonProperty("最后修改时间")] public string LastModifyTime { get; set; }
    }

    /// <summary>A voucher or bill EAS holds: the number it assigned and the JSON it got.</summary>
    public class EasRecord
    {
        public string Method { get; set; }
        public string Number { get; set; }
        public string OrgCode { get; set; }
        public string Period { get; set; }
        /// <summary>参考信息 of a voucher, 原单编码 of a bill.</summary>
        public string SourceNo { get; set; }
        public JObject Data { get; set; }
    }

    /// <summary>One call: the method, the data as decoded, and the JSON reply (or the fault text).</summary>
    public class EasCall
    {
        public string Method { get; set; }
        public bool Encrypted { get; set; }
        public string Data { get; set; }
        public string Reply { get; set; }
    }

    public class EasShareCenterService : IOutsideSystem
    {
        public const string Ns = "http://webservice.app.ws.cmhk.eas.kingdee.com";

        static readonly Dictionary<string, string> BillPrefixes = new Dictionary<string, string>
        {
            { "setCollectTheBill", "SKD" }, { "setCasPaymentBill", "FKD" }, { "setAdvanceRequestBill", "FKSQ" },
            { "setCopeWithBill", "YFD" }, { "setFaCurCardBill", "ZCBD" },
        };

        readonly object gate = new object();
        readonly Dictionary<string, int> counters = new Dictionary<string, int>();

        public string Name { get { return "eas"; } }
        public string AesKey { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }

        public List<EasBank> Banks { get; } = new List<EasBank>();
        public List<EasRecord> Vouchers { get; } = new List<EasRecord>();
        public List<EasRecord> Bills { get; } = new List<EasRecord>();
        public List<JObject> Suppliers { get; } = new List<JObject>();
        public List<EasCall> Calls { get; } = new List<EasCall>();

        /// <summary>aesKey, userName and password are what the encrypted calls must carry (the client's
        /// easwebserviceconfig.xml AESKey/UserName/Password).</summary>
        public EasShareCenterService(string aesKey, string userName, string password)
        {
            AesKey = aesKey;
            UserName = userName;
            Password = password;
        }

        /// <summary>Holds the records of the data file's part for it (null: none): "vouchers" and "bills" as
        /// EasRecord (method, number, orgCode, period, sourceNo, data), "suppliers" as sent by setSupplier,
        /// "banks" as exportBeBank answers them; no calls, and numbering starts again.</summary>
        public EasShareCenterService Load(JToken data)
        {
            lock (gate)
            {
                Vouchers.Clear(); Bills.Clear(); Suppliers.Clear(); Banks.Clear(); Calls.Clear(); counters.Clear();
                Vouchers.AddRange(OutsideRecords.List<EasRecord>(data?["vouchers"]));
                Bills.AddRange(OutsideRecords.List<EasRecord>(data?["bills"]));
                Suppliers.AddRange(OutsideRecords.List<JObject>(data?["suppliers"]));
                Banks.AddRange(OutsideRecords.List<EasBank>(data?["banks"]));
            }
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            SoapCall call = SoapCall.Parse(request.Body);
            if (call == null) { Fault(request, null, "Client", "请求不是SOAP消息"); return; }
            EasCall record = new EasCall { Method = call.Method, Data = call.Part("data") };
            if (call.HeaderValue("username") != null)
            {
                record.Encrypted = true;
                if (call.HeaderValue("username") != UserName || call.HeaderValue("password") != Password)
                { Fault(request, record, "Server.userException", "登录接口失败：用户名或密码错误"); return; }
                try { record.Data = AesDecrypt(record.Data, AesKey); }
                // The client pastes the fault text into JSON unescaped, so the text has no quotes.
                catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentNullException)
                { Fault(request, record, "Server.userException", "数据解密失败，请检查AESKey"); return; }
            }
            lock (gate) record.Reply = Handle(call.Method, record.Data);
            if (record.Reply == null) { Fault(request, record, "Client", "No such operation '" + call.Method + "'"); return; }
            lock (gate) Calls.Add(record);
            request.Reply = Soap.Reply(Ns, call.Method, call.Method + "Return", record.Encrypted ? AesEncrypt(record.Reply, AesKey) : record.Reply);
        }

        void Fault(ServiceRequest request, EasCall record, string code, string text)
        {
            if (record != null) { record.Reply = text; lock (gate) Calls.Add(record); }
            request.Status = 500;
            request.Reply = Soap.Fault(code, text);
        }

        /// <summary>The JSON reply of a method, or null when there is no such method.</summary>
        string Handle(string method, string data)
        {
            if (method != "setVoucher" && method != "delVoucher" && method != "exportBeBank" && method != "getBeBank"
                && method != "withdrawBill" && method != "setSupplier" && method != "getSupplier" && !BillPrefixes.ContainsKey(method))
                return null;
            JObject o;
            try { o = JObject.Parse(data ?? ""); }
            catch (JsonException ex) { return Result("数据不是合法的JSON：" + ex.Message, ""); }
            switch (method)
            {
                case "setVoucher": return SetVoucher(o);
                case "delVoucher": return DelVoucher(o);
                case "exportBeBank": return ExportBeBank(o);
                case "getBeBank": return GetBeBank(o);
                case "withdrawBill": return WithdrawBill(o);
                case "setSupplier": return SetSupplier(o);
                case "getSupplier": return GetSupplier(o);
                default: return SetBill(method, o);
            }
        }

        string SetVoucher(JObject o)
        {
            string org = Text(o, "单位编码"), word = Text(o, "凭证字"), refInfo = Text(o, "参考信息");
            string period = Text(o, "期间");
            if (period == "" && Text(o, "会计期间-年") != "" && Text(o, "会计期间-月") != "")
                period = Text(o, "会计期间-年") + Text(o, "会计期间-月").PadLeft(2, '0');
            string missing = Missing(o, "单位编码", "记账日期", "凭证字", "参考信息") + (period == "" ? "期间、" : "");
            if (missing != "") return Result("异常码：1001 缺少必填字段：" + missing.TrimEnd('、'), "");
            JArray entries = o["分录"] as JArray;
            if (entries == null || entries.Count == 0) return Result("异常码：1002 凭证没有分录", "");

            EasRecord held = Vouchers.FirstOrDefault(v => v.OrgCode == org && v.SourceNo == refInfo);
            if (held != null)
                return Result("异常码：3100 参考信息为" + refInfo + "的凭证，系统已经引入过，EAS凭证号：" + held.Number, "");

            decimal debit = 0, credit = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                JObject entry = entries[i] as JObject;
                if (entry == null || Text(entry, "科目编码") == "")
                    return Result("异常码：1003 第" + (i + 1) + "行分录缺少科目编码", "");
                decimal d, c;
                if (!Amount(entry, "借方金额", out d) || !Amount(entry, "贷方金额", out c))
                    return Result("异常码：1004 第" + (i + 1) + "行分录金额不是数字", "");
                debit += d;
                credit += c;
            }
            if (debit != credit)
                return Result("异常码：2001 借贷不平衡：借方合计" + debit.ToString(CultureInfo.InvariantCulture)
                    + "，贷方合计" + credit.ToString(CultureInfo.InvariantCulture), "");

            string number = Assign(org + "|" + period + "|" + word, word + "-", "0000", n => Vouchers.Any(v => v.OrgCode == org && v.Period == period && v.Number == n));
            Vouchers.Add(new EasRecord { Method = "setVoucher", Number = number, OrgCode = org, Period = period, SourceNo = refInfo, Data = o });
            return Result("ok", number);
        }

        string DelVoucher(JObject o)
        {
            string org = Text(o, "单位编码"), period = Text(o, "期间"), number = Text(o, "凭证号");
            string missing = Missing(o, "单位编码", "凭证号");
            if (missing != "") return Result("异常码：1001 缺少必填字段：" + missing.TrimEnd('、'), "");
            EasRecord held = Vouchers.FirstOrDefault(v => v.OrgCode == org && v.Number == number && (period == "" || v.Period == period));
            if (held == null) return Result("异常码：3200 单位" + org + "期间" + period + "不存在凭证" + number, "");
            Vouchers.Remove(held);
            return Result("ok", number);
        }

        string ExportBeBank(JObject o)
        {
            DateTime from, to;
            if (!DateTime.TryParse(Text(o, "起始时间"), CultureInfo.InvariantCulture, DateTimeStyles.None, out from)
                || !DateTime.TryParse(Text(o, "截止时间"), CultureInfo.InvariantCulture, DateTimeStyles.None, out to))
                return Result("起始时间或截止时间格式不正确", "");
            // Banks changed within [起始时间, 截止时间]; a bank without a readable change time is left out.
            List<EasBank> list = Banks.Where(b =>
            {
                DateTime t;
                return DateTime.TryParse(b.LastModifyTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out t) && t >= from && t <= to;
            }).ToList();
            return new JObject { ["status"] = "ok", ["data"] = JArray.FromObject(list) }.ToString(Formatting.None);
        }

        string GetBeBank(JObject o)
        {
            string name = Text(o, "行名"), number = Text(o, "行号");
            if (name == "" && number == "") return Result("行名和行号不能同时为空", "");
            EasBank bank = Banks.FirstOrDefault(b => (number == "" || b.Number == number) && (name == "" || b.Name == name));
            if (bank == null) return Result("未找到银行：行名" + name + "，行号" + number, "");
            return Result("ok", JsonConvert.SerializeObject(bank));
        }

        /// <summary>Receipts, payments, payment requests, payables and asset cards: numbered per method,
        /// a bill sent again under the same 原单编码 keeps its number (payments and payables refuse it).
        /// A receipt needs a numeric amount and charge, not both 0.</summary>
        string SetBill(string method, JObject o)
        {
            string source = Text(o, "原单编码"), org = Text(o, "单位编码");
            string missing = Missing(o, "原单编码", "单位编码");
            if (missing != "") return Result("缺少必填字段：" + missing.TrimEnd('、'), "");
            if (method == "setCollectTheBill")
            {
                decimal amount, charge;
                if (!Amount(o, "收款金额", out amount) || !Amount(o, "手续费", out charge))
                    return Result("原单编码" + source + "的收款金额或手续费不是数字", "");
                if (amount == 0 && charge == 0) return Result("原单编码" + source + "的收款单金额和手续费均为0", "");
            }
            EasRecord held = Bills.FirstOrDefault(b => b.Method == method && b.SourceNo == source);
            if (held != null)
            {
                if (method == "setCasPaymentBill") return Result("EAS已存在相同编码付款工单", "");
                if (method == "setCopeWithBill") return Result("原单编码" + source + "的应付单已审核，不允许修改", "");
                held.Data = o;
                return Result("ok", held.Number);
            }
            string number = Assign(method, BillPrefixes[method] + "-", "000000", n => Bills.Any(b => b.Number == n));
            Bills.Add(new EasRecord { Method = method, Number = number, OrgCode = org, SourceNo = source, Data = o });
            return Result("ok", number);
        }

        /// <summary>Takes back the bill held under 原单编码, whatever its 单据类型.</summary>
        string WithdrawBill(JObject o)
        {
            string source = Text(o, "原单编码");
            if (source == "") return Result("缺少必填字段：原单编码", "");
            EasRecord held = Bills.FirstOrDefault(b => b.SourceNo == source);
            if (held == null) return Result("原单编码" + source + "的单据在EAS中不存在，不能撤回", "");
            Bills.Remove(held);
            return Result("ok", held.Number);
        }

        string SetSupplier(JObject o)
        {
            string name = Text(o, "供应商名称"), code = Text(o, "机构代码");
            if (name == "") return Result("缺少必填字段：供应商名称", "");
            JObject held = Suppliers.FirstOrDefault(s => Text(s, "供应商名称") == name && Text(s, "机构代码") == code);
            if (held != null) return Result("ok", Text(held, "供应商编码"));
            if (Text(o, "供应商编码") == "") o["供应商编码"] = Assign("supplier", "GYS", "00000", n => Suppliers.Any(s => Text(s, "供应商编码") == n));
            Suppliers.Add(o);
            return Result("ok", Text(o, "供应商编码"));
        }

        /// <summary>Suppliers of the same name (any case), or of the same 机构代码; none found is not ok.</summary>
        string GetSupplier(JObject o)
        {
            string name = Text(o, "供应商名称"), code = Text(o, "机构代码");
            JArray found = new JArray(Suppliers.Where(s =>
                string.Equals(Text(s, "供应商名称"), name, StringComparison.OrdinalIgnoreCase)
                || (code != "" && string.Equals(Text(s, "机构代码"), code, StringComparison.OrdinalIgnoreCase))));
            if (found.Count == 0)
                return new JObject { ["status"] = "未找到供应商" + name, ["code"] = "1", ["data"] = found }.ToString(Formatting.None);
            return new JObject { ["status"] = "ok", ["code"] = "0", ["data"] = found }.ToString(Formatting.None);
        }

        string Assign(string key, string prefix, string format, Func<string, bool> held)
        {
            return Assign(counters, key, prefix, format, held);
        }

        /// <summary>The next number counted under key that no record held has yet (the EAS ledger numbers so too).</summary>
        public static string Assign(Dictionary<string, int> counters, string key, string prefix, string format, Func<string, bool> held)
        {
            string number;
            do
            {
                int n;
                counters.TryGetValue(key, out n);
                counters[key] = ++n;
                number = prefix + n.ToString(format);
            }
            while (held(number));
            return number;
        }

        static string Result(string status, string data)
        {
            return new JObject { ["status"] = status, ["data"] = data }.ToString(Formatting.None);
        }

        static string Text(JObject o, string name)
        {
            JToken t = o[name];
            return t == null || t.Type == JTokenType.Null ? "" : ((string)t ?? "").Trim();
        }

        static string Missing(JObject o, params string[] names)
        {
            return string.Concat(names.Where(n => Text(o, n) == "").Select(n => n + "、"));
        }

        /// <summary>An empty amount is 0.</summary>
        static bool Amount(JObject entry, string name, out decimal value)
        {
            string s = Text(entry, name);
            value = 0;
            return s == "" || decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>AES/ECB/PKCS7 with the UTF-8 bytes of key, Base64: as the client's easEncryptHelper.</summary>
        public static string AesEncrypt(string text, string key)
        {
            using (Aes aes = NewAes(key))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static string AesDecrypt(string base64, string key)
        {
            using (Aes aes = NewAes(key))
            {
                byte[] cipher = Convert.FromBase64String(base64);
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        static Aes NewAes(string key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Encoding.UTF8.GetBytes(key);
            return aes;
        }
    }
}
