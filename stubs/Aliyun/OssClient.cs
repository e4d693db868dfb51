// 替身：Aliyun.OSS 的 OssClient，只含服务调用的成员。PutObject 把数据流 HTTP PUT 到 {Endpoint}/{bucket}/{key}，
// 并交回状态码；Authorization 头带 AccessKeyId 和签名，临时凭据另带 x-oss-security-token。
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Aliyun.Acs.Core;

namespace Aliyun.OSS;

public class OssClient
{
    private static readonly HttpClient Http = new HttpClient();
    private readonly string _endpoint;
    private readonly string _accessKeyId;
    private readonly string _accessKeySecret;
    private readonly string _securityToken;

    public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
        : this(endpoint, accessKeyId, accessKeySecret, null)
    {
    }

    public OssClient(string endpoint, string accessKeyId, string accessKeySecret, string securityToken)
    {
        // 不带协议的接入点（如 oss-cn-chengdu.aliyuncs.com）走 HTTPS
        _endpoint = (endpoint.Contains("://") ? endpoint : "https://" + endpoint).TrimEnd('/');
        _accessKeyId = accessKeyId;
        _accessKeySecret = accessKeySecret;
        _securityToken = securityToken;
    }

    public PutObjectResult PutObject(string bucketName, string key, Stream content)
    {
        var path = "/" + bucketName + "/" + key;
        var url = _endpoint + string.Join("/", path.Split('/').Select(System.Uri.EscapeDataString));
        using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new StreamContent(content) };
        request.Headers.TryAddWithoutValidation("Authorization",
            "OSS " + _accessKeyId + ":" + Signer.Sign(_accessKeySecret, "PUT\n" + path));
        if (_securityToken != null)
            request.Headers.Add("x-oss-security-token", _securityToken);

        using var response = Http.Send(request);
        // Error statuses are returned here; the SDK throws OssException instead.
        return new PutObjectResult { HttpStatusCode = response.StatusCode };
    }
}

public class PutObjectResult
{
    public HttpStatusCode HttpStatusCode { get; internal set; }
}
