/*
 * Builds a fresh OSS client on each call from the configured AccessKey pair, which may be stored
 * in ENC(...) form. With no role ARN, it uses that pair directly. Otherwise it calls STS
 * AssumeRole with the pair, checks the temporary credentials that come back, and builds a client
 * from them plus a security token. Every failure on the STS path surfaces as
 * InvalidOperationException with a configuration hint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Aliyun.Acs.Core;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;
using Aliyun.OSS;
using Microsoft.Extensions.Options;

namespace OssZipUploaderService;

public class OssClientFactory
{
    private readonly OssOptions _options;

    public OssClientFactory(IOptions<OssOptions> options)
    {
        _options = options.Value;
    }

    public OssClient CreateClient()
    {
        var ramAccessKeyId = OssBrinoTraUploaderService.CryptoHelper.Decrypt(_options.AccessKeyId);
        var ramAccessKeySecret = OssBrinoTraUploaderService.CryptoHelper.Decrypt(_options.AccessKeySecret);

        if (string.IsNullOrWhiteSpace(_options.RoleArn))
        {
            return new OssClient(_options.Endpoint, ramAccessKeyId, ramAccessKeySecret);
        }

        var stsProfile = DefaultProfile.GetProfile(
            _options.StsRegionId, ramAccessKeyId, ramAccessKeySecret);
        var stsClient = new DefaultAcsClient(stsProfile);

        CommonResponse response;
        try
        {
            // The SDK reports STS errors as ClientException. Its error code and request id are
            // copied into the new message before it is rethrown.
            response = stsClient.GetCommonResponse(BuildAssumeRoleRequest());
        }
        catch (ClientException ex)
        {
            throw new InvalidOperationException(
                $"STS 扮演角色失败，错误码：{ex.ErrorCode}，RequestId：{ex.RequestId}。" +
                "请检查 RAM 用户的 sts:AssumeRole 权限、角色信任策略及 STS 配置。");
        }

        return CreateClientFromResponse(response.Data);
    }

    /// <summary>
    /// AssumeRole is sent as an HTTPS POST with a 30-second timeout. DurationSeconds uses invariant
    /// culture, so it renders as plain digits, e.g. 3600.
    /// </summary>
    private CommonRequest BuildAssumeRoleRequest()
    {
        var request = new CommonRequest
        {
            Domain = _options.StsEndpoint,
            Version = "2015-04-01",
            Action = "AssumeRole",
            Protocol = ProtocolType.HTTPS,
            Method = MethodType.POST,
            TimeoutInMilliSeconds = 30000
        };
        request.AddQueryParameters("RoleArn", _options.RoleArn);
        request.AddQueryParameters("RoleSessionName", _options.RoleSessionName);
        request.AddQueryParameters("DurationSeconds",
            _options.StsDurationSeconds.ToString(CultureInfo.InvariantCulture));

        return request;
    }

    /// <summary>
    /// Expects a body shaped like {Credentials:{AccessKeyId, AccessKeySecret, SecurityToken,
    /// Expiration}}. A missing property raises KeyNotFoundException and a non-string value raises
    /// InvalidOperationException; both are caught below.
    /// </summary>
    private OssClient CreateClientFromResponse(string responseData)
    {
        try
        {
            using var document = JsonDocument.Parse(responseData);
            var root = document.RootElement;
            var credentials = root.GetProperty("Credentials");
            var accessKeyId = credentials.GetProperty("AccessKeyId").GetString();
            var accessKeySecret = credentials.GetProperty("AccessKeySecret").GetString();
            var securityToken = credentials.GetProperty("SecurityToken").GetString();
            var expirationText = credentials.GetProperty("Expiration").GetString();

            // All three keys must be non-blank and Expiration must parse. Expiration text without
            // an offset is read as UTC.
            if (string.IsNullOrWhiteSpace(accessKeyId) ||
                string.IsNullOrWhiteSpace(accessKeySecret) ||
                string.IsNullOrWhiteSpace(securityToken) ||
                !DateTimeOffset.TryParse(
                    expirationText,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out var expiration))
            {
                throw new InvalidOperationException("STS 返回的临时凭据不完整或过期时间无效。");
            }

            // Credentials expiring within one minute are refused. If now is 10:00:00 UTC, an
            // expiration of 10:00:45 fails and one of 10:01:30 passes.
            if (expiration <= DateTimeOffset.UtcNow.AddMinutes(1))
            {
                throw new InvalidOperationException("STS 临时凭据已过期或即将过期，请检查服务器时间。");
            }

            return new OssClient(
                _options.Endpoint, accessKeyId, accessKeySecret, securityToken);
        }
        catch (Exception ex) when (
            ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // The filter also matches the two InvalidOperationExceptions thrown above, so callers
            // only ever see this one message for any parse or validity problem.
            throw new InvalidOperationException(
                "STS 返回的临时凭据无效、已过期或即将过期，请检查 STS 响应和服务器时间。");
        }
    }
}
