/*
 * Entry point that hosts the uploader as a Windows service. It binds and validates the Oss
 * options, then registers the OSS client factory, the DingTalk notifier and the worker.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OssBrinoTraUploaderService;
using OssZipUploaderService;

internal class Program
{
    static async Task Main(string[] args)
    {
        IHost host = Host.CreateDefaultBuilder(args)
            .UseWindowsService() // 注册为 Windows 服务
            .ConfigureAppConfiguration((ctx, cfg) =>
            {
                // This file is added after the default sources, so its values override earlier
                // ones; the host still runs without it.
                cfg.AddJsonFile("appsettings.Development.json", optional: true);
            })
            .ConfigureServices((ctx, services) =>
            {
                // Validation runs when the options value is first read. Worker reads it in its
                // constructor at startup, so bad settings stop the host there with
                // OptionsValidationException.
                services.AddOptions<OssOptions>()
                    .Bind(ctx.Configuration.GetSection("Oss"))
                    .Validate(o => !string.IsNullOrWhiteSpace(o.Endpoint) &&
                                   !string.IsNullOrWhiteSpace(o.Bucket), "请配置 Oss:Endpoint 和 Oss:Bucket。")
                    .Validate(o => !string.IsNullOrWhiteSpace(o.AccessKeyId) &&
                                   !string.IsNullOrWhiteSpace(o.AccessKeySecret), "请先使用 encrypt-key.ps1 -UpdateConfig 填写完整的新 RAM 用户 AccessKey。")
                    .Validate(o => string.IsNullOrWhiteSpace(o.RoleArn) || (
                                   !string.IsNullOrWhiteSpace(o.StsRegionId) &&
                                   !string.IsNullOrWhiteSpace(o.StsEndpoint) &&
                                   System.Text.RegularExpressions.Regex.IsMatch(
                                       o.RoleSessionName ?? string.Empty, @"^[a-zA-Z0-9.@_-]{2,64}$") &&
                                   o.StsDurationSeconds is >= 900 and <= 43200), "STS 配置无效：请检查接入点、地域、会话名称，以及凭据有效期（900～43200 秒，且不能超过角色的最大会话时长）。");

                // A single factory serves every upload; it holds only the bound options.
                services.AddSingleton<OssClientFactory>();

                // 注册 DingTalk HttpClient
                services.AddHttpClient<DingTalkNotifier>();

                // 业务 Worker
                services.AddHostedService<Worker>();
            })
            .Build();

        await host.RunAsync();
    }
}
