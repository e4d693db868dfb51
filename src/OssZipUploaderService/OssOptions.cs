/*
 * Holds the settings bound from the Oss configuration section: the daily upload window,
 * notification, OSS target, optional STS role and local paths.
 */
namespace OssZipUploaderService;

public class OssOptions
{
    /// <summary>
    /// BgTime and EdTime are hours of local time forming the window [BgTime, EdTime). For example,
    /// 2 and 5 allow runs from 02:00 to 04:59.
    /// </summary>
    public int BgTime { get; set; }
    public int EdTime { get; set; }
    /// <summary>
    /// 1 gives a one-minute loop delay; any other value gives one hour.
    /// </summary>
    public int TimeSpanType { get; set; }
    public string WebhookUrl { get; set; }
    public string Text { get; set; }
    public string Endpoint { get; set; } = "";
    public string Bucket { get; set; } = "";
    public string AccessKeyId { get; set; } = "";
    public string AccessKeySecret { get; set; } = "";
    /// <summary>
    /// RAM 角色 ARN。为空时退化为直接使用 RAM 用户 AccessKey。
    /// </summary>
    public string RoleArn { get; set; } = "";
    public string RoleSessionName { get; set; } = "brinotra-backup";
    public string StsRegionId { get; set; } = "cn-chengdu";
    public string StsEndpoint { get; set; } = "sts.cn-chengdu.aliyuncs.com";
    public int StsDurationSeconds { get; set; } = 3600;
    public string backupFolderPath { get; set; } = "";
    public string logFile { get; set; } = "";
}
