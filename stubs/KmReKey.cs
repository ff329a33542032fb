// Stand-in for the key issuer (KmReKey / KmReKeyTiming). The real issuer signs PE\kmre\kmre.key,
// the PE's machine-bound authorisation; this stand-in holds no key algorithm and issues no key,
// so the callers take their own "no key" branches and the PE keeps asking for its password.
using System;

namespace ValriNo.Core
{
    internal static class KmReKey
    {
        /// <summary>The key format's scope code belongs to the issuer; this stand-in holds none (0).</summary>
        public static int ScopeCode(string scope) { return 0; }

        /// <summary>No key is issued here: always throws, and the caller skips kmre.key.</summary>
        public static byte[] BuildBytes(byte[] fingerprint, int scopeCode)
        {
            throw new InvalidOperationException("本程序不签发 kmre.key, PE 端会要求临时授权密码");
        }
    }

    internal static class KmReKeyTiming
    {
        /// <summary>Would write kmre.key before a reboot; no key is issued, so it only says so.</summary>
        public static void EnsureKey(string workDir, string scope, Action<string> log)
        {
            if (log != null) log("授权: 未签发 kmre.key(" + scope + "), PE 端会要求临时授权密码");
        }
    }
}
