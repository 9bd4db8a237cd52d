// Stand-in for the GD single sign-on check, at LoginConfig.xml's CheckLoginUrl (here
// /sso/api/checkLogin): a form POST of authId, authSecret (the user's name and password), appId,
// appSecret, callType and key answers {"result","message","uid","ticket",...}. A plain sign-in
// service: it holds its users (name, password, state) and answers result true with a ticket for
// the right password of an active user; otherwise result false with the reason in message: the
// app's credentials ("app info error"), the call type ("无调用接口权限"), the key ("校验失败"),
// an unknown, disabled or locked user, or a wrong password (counted; the fifth in a row locks the
// user). The users come from the data file ("outside" section "sso": users with name, password,
// and disabled or locked when so).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    /// <summary>A user of the sign-in service.</summary>
    public class SignInUser
    {
        public string Password;
        public bool Disabled;
        public bool Locked;
        public int Failures;
    }

    public class GdSignInService : IOutsideSystem
    {
        public const int MaxFailures = 5;
        readonly object gate = new object();

        public string Name { get { return "sso"; } }
        public string AppID { get; private set; }
        public string AppSecret { get; private set; }
        public string Key { get; private set; }
        /// <summary>The users by name.</summary>
        public Dictionary<string, SignInUser> Users { get; } = new Dictionary<string, SignInUser>();
        /// <summary>The tickets given, by user.</summary>
        public List<string> Tickets { get; } = new List<string>();

        public GdSignInService(string appID, string appSecret, string key)
        {
            AppID = appID;
            AppSecret = appSecret;
            Key = key;
        }

        /// <summary>The service for the gd node of the plug-in's LoginConfig.xml (AppID, AppKey, Key).</summary>
        public static GdSignInService FromConfig(string file)
        {
            var gd = LoginSettings.Read(file);
            return new GdSignInService(gd["AppID"], gd["AppKey"], gd["Key"]);
        }

        /// <summary>Holds the users of the data file's part for it (null: none), without failures, and no tickets.</summary>
        public GdSignInService Load(JToken data)
        {
            lock (gate)
            {
                Users.Clear();
                Tickets.Clear();
                foreach (JObject u in (data?["users"] as JArray ?? new JArray()).OfType<JObject>())
                    Users[(string)u["name"]] = OutsideRecords.Record<SignInUser>(u);
            }
            return this;
        }

        public void Answer(ServiceRequest request)
        {
            request.ReplyContentType = "application/json; charset=utf-8";
            if (request.Path != "/api/checkLogin") { request.Status = 404; Reply(request, false, "no such interface", ""); return; }
            NameValueCollection form = System.Web.HttpUtility.ParseQueryString(request.Body ?? "");
            lock (gate)
            {
                if (form["appId"] != AppID || form["appSecret"] != AppSecret) { Reply(request, false, "App info error", ""); return; }
                if (form["callType"] != "1") { Reply(request, false, "无调用接口权限", ""); return; }
                if (form["key"] != Key) { Reply(request, false, "校验失败", ""); return; }
                string name = form["authId"] ?? "";
                if (!Users.TryGetValue(name, out SignInUser user)) { Reply(request, false, "用户不存在", ""); return; }
                if (user.Disabled) { Reply(request, false, "用户已停用", ""); return; }
                if (user.Locked) { Reply(request, false, "用户已锁定", ""); return; }
                if (form["authSecret"] != user.Password)
                {
                    user.Failures++;
                    if (user.Failures >= MaxFailures)
                    {
                        user.Locked = true;
                        Reply(request, false, "密码错误，用户被锁定", "");
                    }
                    else
                    {
                        Reply(request, false, "密码错误，错误" + user.Failures + "次，还可尝试" + (MaxFailures - user.Failures) + "次", "");
                    }
                    return;
                }
                user.Failures = 0;
                string ticket = "ST-" + (Tickets.Count + 1).ToString("0000") + "-" + name;
                Tickets.Add(ticket);
                Reply(request, true, "认证成功", name, ticket);
            }
        }

        static void Reply(ServiceRequest request, bool result, string message, string uid, string ticket = "")
        {
            request.Reply = JsonConvert.SerializeObject(new { result = result, message = message, uid = uid, ticket = ticket, timeOut = result ? "1800" : "", callType = "1", redirectUrl = "" });
        }
    }
}
