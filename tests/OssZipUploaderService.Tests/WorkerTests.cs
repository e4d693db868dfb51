using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using OssBrinoTraUploaderService;
using Xunit;

namespace OssZipUploaderService.Tests;

/// <summary>
/// xUnit builds one StandIn for the class but a new WorkerTests for each test, so the store,
/// robot.txt and Output accumulate across tests, while _folders and Dispose cover a single test.
/// </summary>
public sealed class WorkerTests : IClassFixture<StandIn>, IDisposable
{
    private readonly StandIn _standIn;
    private readonly List<string> _folders = new List<string>();

    public WorkerTests(StandIn standIn)
    {
        _standIn = standIn;
    }

    /// <summary>
    /// 一个含两个文件的新备份目录；它的 ZIP 落在所在盘的根目录。
    /// </summary>
    private string NewBackupFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "bk-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "a.txt"), "第一个文件");
        File.WriteAllText(Path.Combine(folder, "b.txt"), "second file");
        _folders.Add(folder);
        return folder;
    }

    private OssOptions Options(string folder)
    {
        // BgTime 0 with EdTime 24 lets the cycle run at once; EdTime 0 logs the window 0到0 and
        // skips. The log sits beside the folder, not inside it, so it survives the missing-folder
        // case.
        return new OssOptions
        {
            BgTime = 0,
            EdTime = 24,
            TimeSpanType = 1,
            WebhookUrl = _standIn.Url + "/robot/send",
            Text = "测试",
            Endpoint = _standIn.Url,
            Bucket = "bucket",
            AccessKeyId = StandIn.KeyId,
            AccessKeySecret = StandIn.KeySecret,
            StsEndpoint = _standIn.Url,
            backupFolderPath = folder,
            logFile = folder + ".log"
        };
    }

    private string StoredZip(string folder)
    {
        return Path.Combine(_standIn.Store, "bucket", "backupBrinoTra", Path.GetFileName(folder) + ".zip");
    }

    private static string WaitForLog(string logFile, string text)
    {
        // Tries 300 times at 100 ms, about 30 seconds in all; a log file that does not exist yet
        // counts as empty.
        for (var i = 0; i < 300; i++)
        {
            var log = File.Exists(logFile) ? File.ReadAllText(logFile) : "";
            if (log.Contains(text))
                return log;
            Thread.Sleep(100);
        }
        throw new TimeoutException("日志中没有：" + text);
    }

    /// <summary>
    /// 直接驱动 Worker 跑一个循环。
    /// </summary>
    private static async Task<string> RunOnceAsync(OssOptions options)
    {
        // 与宿主一样，Worker 和 OssClientFactory 共用同一份 IOptions<OssOptions>
        var ossOptions = Microsoft.Extensions.Options.Options.Create(options);
        var worker = new Worker(ossOptions, NullLogger<Worker>.Instance,
            new DingTalkNotifier(new HttpClient()), new OssClientFactory(ossOptions));
        // StartAsync only starts the loop; the test waits for the end-of-run line and then stops
        // the worker so that it does not outlive the test.
        await worker.StartAsync(CancellationToken.None);
        var log = WaitForLog(options.logFile, "执行结束");
        await worker.StopAsync(CancellationToken.None);
        return log;
    }

    [Fact]
    public void ServiceStartedAsUserUploadsTheZipAndNotifiesTheRobot()
    {
        var folder = NewBackupFolder();
        var options = Options(folder);
        // Turns every public OssOptions property into an Oss__<Name> variable, so the service gets
        // the same settings as text; for example, BgTime becomes "0".
        var environment = typeof(OssOptions).GetProperties()
            .ToDictionary(p => "Oss__" + p.Name, p => Convert.ToString(p.GetValue(options)));
        // 加密的 AccessKey：服务用同一 ENC_AES_KEY/ENC_AES_IV 解密
        environment["Oss__AccessKeyId"] = CryptoHelper.Encrypt(StandIn.KeyId);
        environment["Oss__AccessKeySecret"] = CryptoHelper.Encrypt(StandIn.KeySecret);
        using var service = StandIn.Start("OssZipUploaderService.dll", "", environment, new StringBuilder());
        try
        {
            WaitForLog(folder + ".log", "上传成功，今日后续不再尝试。");
        }
        finally
        {
            // Runs even when the wait times out, so no service process is left running.
            service.Kill(true);
        }

        using var zip = ZipFile.OpenRead(StoredZip(folder));
        // Entries must sit at the ZIP root with no folder prefix, and the Chinese text must read
        // back unchanged.
        Assert.Equal(new[] { "a.txt", "b.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
        Assert.Equal("第一个文件", new StreamReader(zip.GetEntry("a.txt").Open()).ReadToEnd());
        // robot.txt gathers messages from every test in the class, so this test looks for one line
        // holding Text 测试 and requires that every line mentions 备份.
        var robot = File.ReadAllLines(Path.Combine(_standIn.Store, "robot.txt"));
        Assert.Contains("备份说明：测试 上传成功，今日后续不再尝试。", robot);
        Assert.All(robot, line => Assert.Contains("备份", line));
    }

    [Fact]
    public async Task RoleArnUploadsWithTemporaryCredentials()
    {
        var options = Options(NewBackupFolder());
        options.RoleArn = "acs:ram::1:role/backup";
        var log = await RunOnceAsync(options);

        Assert.Contains("上传成功，今日后续不再尝试。", log);
        Assert.Matches($"OSS PUT bucket/backupBrinoTra/{Path.GetFileName(options.backupFolderPath)}.zip，AccessKeyId STS\\.\\w+：已保存", _standIn.Output);
    }

    [Fact]
    public async Task BranchesThatDoNotUploadAreLoggedAndRetried()
    {
        var outOfWindow = Options(NewBackupFolder());
        outOfWindow.EdTime = 0;
        Assert.Contains("未到执行时间点:0到0", await RunOnceAsync(outOfWindow));
        Assert.False(File.Exists(StoredZip(outOfWindow.backupFolderPath)));

        var missing = Options(NewBackupFolder());
        Directory.Delete(missing.backupFolderPath, true);
        var log = await RunOnceAsync(missing);
        Assert.Contains("备份目录不存在。", log);
        Assert.Contains("上传失败，等待下一个周期重试。", log);

        var wrongKey = Options(NewBackupFolder());
        wrongKey.AccessKeySecret = "wrong-secret";
        log = await RunOnceAsync(wrongKey);
        Assert.Contains("上传失败，HTTP 状态码：Forbidden", log);
        Assert.False(File.Exists(StoredZip(wrongKey.backupFolderPath)));
    }

    [Fact]
    public async Task StsRefusalsAndShortCredentialsFailTheUpload()
    {
        var refused = Options(NewBackupFolder());
        refused.RoleArn = "acs:ram::1:role/backup";
        refused.AccessKeySecret = "wrong-secret";
        Assert.Contains("STS 扮演角色失败，错误码：SignatureDoesNotMatch，RequestId：", await RunOnceAsync(refused));

        var shortLived = Options(NewBackupFolder());
        shortLived.RoleArn = "acs:ram::1:role/backup";
        shortLived.StsDurationSeconds = 60;
        var log = await RunOnceAsync(shortLived);
        Assert.Contains("STS 返回的临时凭据无效、已过期或即将过期", log);
        Assert.False(File.Exists(StoredZip(shortLived.backupFolderPath)));
    }

    [Fact]
    public async Task UnreachableRobotIsLoggedAndTheUploadGoesOn()
    {
        var options = Options(NewBackupFolder());
        // Port 1 on loopback, where the webhook post is expected to fail; the upload must still go
        // ahead.
        options.WebhookUrl = "http://127.0.0.1:1/robot/send";
        var log = await RunOnceAsync(options);

        Assert.Contains("发送钉钉消息失败：", log);
        Assert.Contains("上传成功，今日后续不再尝试。", log);
        Assert.True(File.Exists(StoredZip(options.backupFolderPath)));
    }

    public void Dispose()
    {
        foreach (var folder in _folders)
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            // This matches where the ZIP lands: for /tmp/bk-abc the root is /, so the ZIP is
            // /bk-abc.zip. File.Delete does nothing when the file is absent.
            File.Delete(Path.Combine(Path.GetPathRoot(folder), Path.GetFileName(folder) + ".zip"));
            File.Delete(folder + ".log");
        }
    }
}
