using System;
using ValriNo.Core;

namespace ValriNo.App
{
    /// <summary>
    /// 管理员登录状态(平台验证) 与首页 VIP 口令比对。
    /// </summary>
    internal static class KmVipSession
    {
        static volatile bool _active;

        internal static bool Active { get { return _active; } }

        internal static void Reset() { _active = false; }

        // VipLoginForm.VerifyHandler: 返回空串 = 平台验证通过, 否则为错误文案
        internal static string TryActivate(string password)
        {
            KmApiResponse r = new KmApiClient().Post("/api/v1/gateway",
                "{\"action\":\"adminLogin\",\"password\":" + KmApiClient.Q(password) + "}");
            // ErrorText is never empty, so a refusal never reads as success to VipLoginForm.
            if (!r.BusOk) return r.ErrorText();
            _active = true;
            return "";
        }

        // 首页口令门: 与服务端配置的 VIP 密码比对。口令框只收小写字母和数字, 故不分大小写
        internal static bool PasswordMatches(string expected, string typed)
        {
            return string.Equals(expected, typed, StringComparison.OrdinalIgnoreCase);
        }
    }
}
