// 替身：Aliyun.Acs.Core 的 DefaultAcsClient、CommonRequest、CommonResponse，只含服务调用的成员。
// 请求的 Action、Version 和查询参数连同 AccessKeyId 与签名发到 Domain；成功交回响应体，否则抛出 ClientException。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;

namespace Aliyun.Acs.Core;

public class DefaultAcsClient
{
    private static readonly HttpClient Http = new HttpClient();
    private readonly DefaultProfile _profile;

    public DefaultAcsClient(DefaultProfile profile)
    {
        _profile = profile;
    }

    public CommonResponse GetCommonResponse(CommonRequest request)
    {
        var parameters = new Dictionary<string, string>(request.QueryParameters)
        {
            ["Action"] = request.Action,
            ["Version"] = request.Version,
            ["RegionId"] = _profile.RegionId,
            ["AccessKeyId"] = _profile.AccessKeyId,
            ["SignatureNonce"] = Guid.NewGuid().ToString("N"),
            ["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
        };
        var method = request.Method.ToString();
        // Signs with HMAC-SHA256 over Signer.Canonical and sends no SignatureMethod or
        // SignatureVersion; the SDK's RPC signing uses HMAC-SHA1 over a percent-encoded string and
        // sends those parameters.
        parameters["Signature"] = Signer.Sign(_profile.AccessKeySecret, Signer.Canonical(method, parameters));

        // 已带协议的 Domain（如 http://127.0.0.1:PORT）原样使用，否则由 Protocol 决定
        var domain = request.Domain.Contains("://")
            ? request.Domain
            : (request.Protocol == ProtocolType.HTTPS ? "https://" : "http://") + request.Domain;
        var query = string.Join("&", parameters.Select(p =>
            Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));

        using var message = new HttpRequestMessage(new HttpMethod(method), domain.TrimEnd('/') + "/?" + query);
        using var timeout = new CancellationTokenSource(request.TimeoutInMilliSeconds);
        using var response = Http.Send(message, timeout.Token);
        var data = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
        if (response.IsSuccessStatusCode)
            return new CommonResponse { Data = data };

        string code = null, requestId = null, error = data;
        try
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            code = root.GetProperty("Code").GetString();
            requestId = root.TryGetProperty("RequestId", out var id) ? id.GetString() : null;
            error = root.TryGetProperty("Message", out var text) ? text.GetString() : data;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            code = "SDK.HttpStatus" + (int)response.StatusCode;
        }
        throw new ClientException(code, error, requestId);
    }
}

public class CommonRequest
{
    internal readonly Dictionary<string, string> QueryParameters = new Dictionary<string, string>();

    public string Domain { get; set; }
    public string Version { get; set; }
    public string Action { get; set; }
    public ProtocolType Protocol { get; set; }
    public MethodType Method { get; set; }
    public int TimeoutInMilliSeconds { get; set; }

    public void AddQueryParameters(string name, string value)
    {
        QueryParameters[name] = value;
    }
}

public class CommonResponse
{
    /// <summary>
    /// Only Data is kept; the SDK's CommonResponse also exposes HttpStatus and HttpResponse.
    /// </summary>
    public string Data { get; internal set; }
}
