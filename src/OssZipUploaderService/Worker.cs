/*
 * Runs a hosted loop that, once per local day inside the configured hour window, zips the backup
 * folder and uploads the archive to OSS. Every step, including the start and end of each idle
 * cycle, goes to the log file, the host logger and DingTalk through one helper. The only state
 * carried across cycles is the date of the last successful upload, held in memory, so a restart
 * allows another upload the same day. A failed upload is retried on the next cycle.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OssBrinoTraUploaderService;

namespace OssZipUploaderService;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly OssOptions _oss;
    private readonly DingTalkNotifier _notifier;
    private readonly OssClientFactory _ossClientFactory;

    /// <summary>
    /// MinValue makes the first in-window cycle count as not yet done today.
    /// </summary>
    private DateTime lastUploadDate = DateTime.MinValue;

    public Worker(IOptions<OssOptions> ossOpt,
                  ILogger<Worker> logger,
                  DingTalkNotifier notifier,
                  OssClientFactory ossClientFactory)
    {
        _oss = ossOpt.Value;
        _logger = logger;
        _notifier = notifier;
        _ossClientFactory = ossClientFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // logFile must include a directory part. That directory is created once before the loop,
        // so the appends below do not fail on a missing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(_oss.logFile));

        while (!stoppingToken.IsCancellationRequested)
        {
            var now = DateTime.Now;
            await WriteLogAndNotifyAsync("开始执行，检查时间点");
            // With BgTime 2 and EdTime 5, a cycle at 03:10 uploads unless today has already
            // succeeded. If EdTime is not above BgTime, no hour qualifies.
            if (now.Hour >= _oss.BgTime && now.Hour < _oss.EdTime && lastUploadDate.Date != now.Date)
            {
                await WriteLogAndNotifyAsync("尝试将备份目录打包并上传到 OSS...");
                bool success = false;
                try
                {
                    success = await UploadBackupZip();
                }
                catch (Exception ex)
                {
                    await WriteLogAndNotifyAsync("打包或上传异常：" + ex.Message);
                    success = false;
                }

                if (success)
                {
                    // Only success records the date. A failure leaves it unchanged, so later
                    // cycles the same day try again.
                    lastUploadDate = now.Date;
                    await WriteLogAndNotifyAsync("上传成功，今日后续不再尝试。");
                }
                else
                {
                    // 留待下个循环当天再次尝试
                    await WriteLogAndNotifyAsync("上传失败，等待下一个周期重试。");
                }
            }
            else if (now.Hour >= _oss.BgTime && now.Hour < _oss.EdTime)
            {
                await WriteLogAndNotifyAsync("当天已执行");
            }
            else
            {
                // 不在执行时间段内
                await WriteLogAndNotifyAsync($"未到执行时间点:{_oss.BgTime}到{_oss.EdTime}");
            }
            // Cancellation during the delay below throws and ends ExecuteAsync, which is how the
            // service stops.
            await WriteLogAndNotifyAsync("执行结束");
            // 等待下一个周期（1 分钟或 1 小时）
            if(_oss.TimeSpanType == 1)
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            else
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
        }
    }

    /// <summary>
    /// 执行封装—上传—写日志—发钉钉
    /// 返回 true 表示上传成功，false 表示失败或异常。
    /// </summary>
    private async Task<bool> UploadBackupZip()
    {
        // 1. 检查备份目录
        if (!Directory.Exists(_oss.backupFolderPath))
        {
            await WriteLogAndNotifyAsync("备份目录不存在。");
            return false;
        }

        // 2. 定位盘符 & 文件名
        var driveRoot = Path.GetPathRoot(_oss.backupFolderPath);
        // The archive goes to the root of the folder's drive and is named after the folder.
        // D:\Backups\Db becomes D:\Db.zip with object key backupBrinoTra/Db.zip.
        var folderName = new DirectoryInfo(_oss.backupFolderPath).Name;
        var zipFileName = folderName + ".zip";
        var zipFilePath = Path.Combine(driveRoot, zipFileName);

        // ZipFile.CreateFromDirectory throws if the destination exists, so an archive left from an
        // earlier run is deleted first. includeBaseDirectory false stores entries relative to the
        // folder.
        try
        {
            // 3. 如果存在旧包，删除
            if (File.Exists(zipFilePath))
                File.Delete(zipFilePath);

            // 4. 生成 ZIP
            ZipFile.CreateFromDirectory(
                sourceDirectoryName: _oss.backupFolderPath,
                destinationArchiveFileName: zipFilePath,
                compressionLevel: CompressionLevel.Optimal,
                includeBaseDirectory: false
            );

            await WriteLogAndNotifyAsync("已生成 ZIP：" + zipFilePath + ",正在上传oss...");

            // 5. 上传到 OSS
            using (var fs = File.OpenRead(zipFilePath))
            {
                var objectName = "backupBrinoTra/" + zipFileName;
                // The client is created per upload, so when a role is configured, STS credentials
                // are requested fresh and need only last one upload.
                var ossClient = _ossClientFactory.CreateClient();
                var result = ossClient.PutObject(
                    bucketName: _oss.Bucket,
                    key: objectName,
                    content: fs
                );

                // Only 200 counts as success. Any other status returns false, so the loop retries.
                if (result.HttpStatusCode == HttpStatusCode.OK)
                {
                    await WriteLogAndNotifyAsync(
                        $"上传成功：{zipFileName} -> https://{_oss.Bucket}.{_oss.Endpoint}/{objectName}");
                    return true;
                }
                else
                {
                    await WriteLogAndNotifyAsync(
                        $"上传失败，HTTP 状态码：{result.HttpStatusCode}");
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            await WriteLogAndNotifyAsync("打包或上传时发生异常：" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes the timestamped message to the file and the host log before sending it to DingTalk.
    /// The webhook text gets the configured Text prefix and no timestamp. A DingTalk failure is
    /// recorded to both the file and the log but is not rethrown.
    /// </summary>
    private async Task WriteLogAndNotifyAsync(string message)
    {
        var fullMsg = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        // 写文件
        File.AppendAllText(_oss.logFile, fullMsg + Environment.NewLine);
        // 写系统日志
        _logger.LogInformation(fullMsg);
        // 推送钉钉
        try
        {
            await _notifier.SendTextAsync(_oss.WebhookUrl, "备份说明：" + _oss.Text+ " " + message);
        }
        catch (Exception ex)
        {
            // 钉钉失败不阻塞其它逻辑，但记录到文件和日志
            var err = "发送钉钉消息失败：" + ex.Message;
            File.AppendAllText(_oss.logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {err}{Environment.NewLine}");
            _logger.LogError(err);
        }
    }
}
