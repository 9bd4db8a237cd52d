// Stand-in for the GDRC merchant gateway (route gdrc/, the WebUrl of a GDRC merchant account):
// getToken {appId, apiCode, version} gives a token and an AES key for one API of a known app;
// getFile and downloadFile take the signed request as HTTP headers (appId, apiCode, authToken,
// sign, cstId, ...) and the AES-encrypted biz content (AES-128/ECB/PKCS7, Base64) as body, check the
// token for that app and API and the RSA2 signature with the app's public key, and answer
// {code, biz_code, biz_msg, biz_content} with the content encrypted by the same key: getFile
// {date} a file ID for the merchant's (cstId's) statement of that day, downloadFile {fileId} the
// statement's CSV (fileContent: a count line, then per trade time, merchant, terminal, order,
// channel number, original order, type 01 pay / 02 refund, pay method, status S / RS, amount, ...,
// fee at field 15, remark). The apps and trades come from the data file's "outside" section "gdrc"
// (apps: public key by appId; trades).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class GdrcGatewayService : IOutsideSystem
    {
        public class GdrcTrade
        {
            public string Merchant;
            public DateTime Time;
            public string OrderNo;
            public string ChannelNo;
            public string OriginalOrderNo = "";
            /// <summary>"01" a payment, "02" a refund.</summary>
            public string Type = "01";
            public string PayMethod = "WX_PUB";
            public string Status = "S";
            public decimal Amount;
            public decimal Fee;
            public string Remark = "";
        }

        class Token { public string AppId, ApiCode, Key; }

        public string Name { get { return "gdrc"; } }

        /// <summary>The apps allowed in, by appId, with the public key (RSA key XML) their requests are signed for.</summary>
        public Dictionary<string, string> Apps { get; } = new Dictionary<string, string>();

        /// <summary>The trades of the merchants (by cstId).</summary>
        public List<GdrcTrade> Trades { get; } = new List<GdrcTrade>();

        /// <summary>The statement files handed out, by file ID.</summary>
        public List<string> Files { get; } = new List<string>();

        readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>();

        /// <summary>
        /// Knows the apps and holds the trades of the data file's part for it (null: none): "apps" the public keys by
        /// appId, "trades" GdrcTrade's fields by name; it holds no tokens or files.
        /// </summary>
        public GdrcGatewayService Load(JToken data)
        {
            lock (tokens) tokens.Clear();
            OutsideRecords.Replace(Apps, data?["apps"]);
            OutsideRecords.Replace(Trades, data?["trades"]);
            lock (Files) Files.Clear();
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            lock (tokens)
            {
                switch (request.Path.TrimEnd('/'))
                {
                    case "/getToken": request.Reply = GetToken(request.Body).ToString(Newtonsoft.Json.Formatting.None); return;
                    case "/getFile": request.Reply = Signed(request, "pay.getFile", GetFile).ToString(Newtonsoft.Json.Formatting.None); return;
                    case "/downloadFile": request.Reply = Signed(request, "pay.downloadFile", DownloadFile).ToString(Newtonsoft.Json.Formatting.None); return;
                }
            }
            request.Status = 404;
            request.Reply = "{\"code\":\"404\",\"msg\":\"no such API\"}";
        }

        JObject GetToken(string body)
        {
            JObject o;
            try { o = JObject.Parse(body ?? ""); }
            catch (Newtonsoft.Json.JsonException) { return new JObject { ["code"] = "1", ["msg"] = "request is not JSON" }; }
            string appId = (string)o["appId"], apiCode = (string)o["apiCode"];
            if (appId == null || !Apps.ContainsKey(appId) || string.IsNullOrEmpty(apiCode)) return new JObject { ["code"] = "1", ["msg"] = "unknown app " + appId };
            string token = "TK" + (tokens.Count + 1).ToString("0000");
            tokens[token] = new Token { AppId = appId, ApiCode = apiCode, Key = Guid.NewGuid().ToString("N").Substring(0, 16) };
            return new JObject { ["code"] = "0", ["msg"] = "", ["accessToken"] = token, ["encryptKey"] = tokens[token].Key };
        }

        JObject Signed(ServiceRequest request, string apiCode, Func<string, JObject, JObject> handle)
        {
            string appId = request.Headers["appId"], authToken = request.Headers["authToken"] ?? "", cstId = request.Headers["cstId"];
            if (!tokens.TryGetValue(authToken, out Token token) || token.AppId != appId || token.ApiCode != apiCode || request.Headers["apiCode"] != apiCode)
                return Fail("token无效");
            if (!Verify(Apps[appId], request.Body, request.Headers["sign"])) return Fail("验签失败");
            JObject content;
            try { content = JObject.Parse(Crypt(request.Body, token.Key, false)); }
            catch (Exception) { return Fail("业务内容无法解密"); }
            JObject result = handle(cstId, content);
            if (result == null) return Fail(content.ToString(Newtonsoft.Json.Formatting.None) + " 无对应数据");
            return new JObject { ["code"] = "0", ["biz_code"] = "SUCCESS", ["biz_msg"] = "", ["biz_content"] = Crypt(result.ToString(Newtonsoft.Json.Formatting.None), token.Key, true) };
        }

        JObject GetFile(string cstId, JObject content)
        {
            string date = (string)content["date"];
            if (!DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return null;
            lock (Trades) if (!Trades.Any(t => t.Merchant == cstId)) return null;
            string fileId = cstId + "-" + date;
            lock (Files) if (!Files.Contains(fileId)) Files.Add(fileId);
            return new JObject { ["fileId"] = fileId };
        }

        JObject DownloadFile(string cstId, JObject content)
        {
            string fileId = (string)content["fileId"];
            lock (Files) if (fileId == null || !Files.Contains(fileId)) return null;
            string merchant = fileId.Substring(0, fileId.LastIndexOf('-'));
            DateTime day = DateTime.ParseExact(fileId.Substring(fileId.LastIndexOf('-') + 1), "yyyyMMdd", CultureInfo.InvariantCulture);
            List<GdrcTrade> trades;
            lock (Trades) trades = Trades.Where(t => t.Merchant == merchant && t.Time.Date == day).OrderBy(t => t.Time).ToList();
            var csv = new StringBuilder(trades.Count + "," + trades.Sum(t => t.Amount).ToString(CultureInfo.InvariantCulture) + "\n");
            foreach (GdrcTrade t in trades)
                csv.Append(string.Join(",", t.Time.ToString("yyyyMMddHHmmss"), t.Merchant, "T01", t.OrderNo, t.ChannelNo, t.OriginalOrderNo, t.Type, t.PayMethod, t.Status,
                    t.Amount.ToString(CultureInfo.InvariantCulture), "", "", "", "", "", t.Fee.ToString(CultureInfo.InvariantCulture), t.Remark)).Append("\n");
            return new JObject { ["fileContent"] = csv.ToString() };
        }

        static JObject Fail(string message)
        {
            return new JObject { ["code"] = "0", ["biz_code"] = "FAIL", ["biz_msg"] = message };
        }

        static bool Verify(string publicKey, string content, string sign)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(publicKey);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(content ?? ""), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(sign ?? ""));
                }
            }
            catch (FormatException) { return false; }
        }

        /// <summary>AES-128/ECB/PKCS7 with the key's UTF-8 bytes, as the EAS share centre's encrypted calls use it: text to Base64 (encrypt) or Base64 to text.</summary>
        public static string Crypt(string text, string key, bool encrypt)
        {
            return encrypt ? EasShareCenterService.AesEncrypt(text, key) : EasShareCenterService.AesDecrypt(text, key);
        }
    }
}
