// 替身的一部分：用密钥对请求做 HMAC 签名，密钥本身从不上网。客户端库与替身服务器共用此文件。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Aliyun.Acs.Core;

internal static class Signer
{
    public static string Sign(string secret, string text)
    {
        return Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// 方法名加上按名称排序的参数（不含 Signature），双方都对解码后的值签名。
    /// </summary>
    public static string Canonical(string method, IEnumerable<KeyValuePair<string, string>> parameters)
    {
        // Values are joined unencoded; the SDK's RPC string-to-sign percent-encodes them.
        return method + "&" + string.Join("&", parameters
            .Where(p => p.Key != "Signature")
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + p.Value));
    }
}
