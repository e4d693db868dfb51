// 替身服务器：阿里云 OSS、STS 与钉钉机器人 Webhook。只认一对 RAM 用户 AccessKey 以及自己签发的临时凭据。
// 启动：dotnet StandInServer.dll --urls http://127.0.0.1:PORT --store 存储目录 --key AccessKeyId --secret AccessKeySecret
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Aliyun.Acs.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var store = Path.GetFullPath(app.Configuration["store"]);
var ramKey = app.Configuration["key"];
var ramSecret = app.Configuration["secret"];
var issued = new ConcurrentDictionary<string, (string Secret, string Token, DateTime Expiration)>();
string NewRandom() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

// OSS：PUT /{bucket}/{key}，存为 <store>/<bucket>/<key>
app.MapPut("/{bucket}/{**key}", async (HttpRequest request, string bucket, string key) =>
{
    var auth = request.Headers.Authorization.ToString();
    var colon = auth.LastIndexOf(':');
    var id = auth.StartsWith("OSS ") && colon > 4 ? auth[4..colon] : "";
    string secret = null;
    if (id == ramKey)
        secret = ramSecret;
    else if (issued.TryGetValue(id, out var temp) && temp.Expiration > DateTime.UtcNow &&
             temp.Token == request.Headers["x-oss-security-token"].ToString())
        secret = temp.Secret;
    var allowed = secret != null && auth[(colon + 1)..] == Signer.Sign(secret, $"PUT\n/{bucket}/{key}");
    Console.WriteLine($"OSS PUT {bucket}/{key}，AccessKeyId {id}：{(allowed ? "已保存" : "拒绝 403")}");
    if (!allowed)
        return Results.StatusCode(StatusCodes.Status403Forbidden);

    var path = Path.Combine(store, bucket, key);
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    using (var file = File.Create(path))
        await request.Body.CopyToAsync(file);
    return Results.Ok();
});

// STS：Action=AssumeRole，只接受 RAM 用户 AccessKey 的签名
app.MapMethods("/", new[] { "GET", "POST" }, (HttpRequest request) =>
{
    var query = request.Query.ToDictionary(p => p.Key, p => p.Value.ToString());
    var requestId = Guid.NewGuid().ToString().ToUpperInvariant();
    IResult Refuse(int status, string code, string message)
    {
        Console.WriteLine($"STS 拒绝：{code}");
        return Results.Json(new { RequestId = requestId, Code = code, Message = message }, statusCode: status);
    }

    if (query.GetValueOrDefault("Action") != "AssumeRole")
        return Refuse(400, "InvalidAction.NotFound", "Specified api is not found.");
    if (query.GetValueOrDefault("AccessKeyId") != ramKey)
        return Refuse(404, "InvalidAccessKeyId.NotFound", "Specified access key is not found.");
    // Timestamp and SignatureNonce are signed but never checked for age or reuse, both of which
    // STS does check.
    if (query.GetValueOrDefault("Signature") != Signer.Sign(ramSecret, Signer.Canonical(request.Method, query)))
        return Refuse(400, "SignatureDoesNotMatch", "Specified signature is not matched with our calculation.");
    // Any integer duration passes and RoleSessionName is never checked, but real AssumeRole
    // requires RoleSessionName and at least 900 seconds.
    if (string.IsNullOrEmpty(query.GetValueOrDefault("RoleArn")) ||
        !int.TryParse(query.GetValueOrDefault("DurationSeconds"), out var seconds))
        return Refuse(400, "MissingParameter", "RoleArn or DurationSeconds is missing or invalid.");

    var accessKeyId = "STS." + NewRandom();
    var expiration = DateTime.UtcNow.AddSeconds(seconds);
    var credentials = new
    {
        AccessKeyId = accessKeyId,
        AccessKeySecret = NewRandom(),
        SecurityToken = NewRandom(),
        Expiration = expiration.ToString("yyyy-MM-ddTHH:mm:ssZ")
    };
    issued[accessKeyId] = (credentials.AccessKeySecret, credentials.SecurityToken, expiration);
    Console.WriteLine($"STS AssumeRole {query["RoleArn"]}：签发 {accessKeyId}，{credentials.Expiration} 过期");
    return Results.Json(new { RequestId = requestId, Credentials = credentials });
});

// 钉钉机器人：{msgtype, text:{content}}，打印并追加到 <store>/robot.txt
app.MapPost("/robot/send", async (HttpRequest request) =>
{
    // No access_token is required here, unlike a DingTalk robot webhook.
    using var body = await JsonDocument.ParseAsync(request.Body);
    var content = body.RootElement.GetProperty("text").GetProperty("content").GetString();
    Console.WriteLine("钉钉机器人：" + content);
    Directory.CreateDirectory(store);
    File.AppendAllText(Path.Combine(store, "robot.txt"), content + Environment.NewLine);
    return Results.Json(new { errcode = 0, errmsg = "ok" });
});

app.Run();
