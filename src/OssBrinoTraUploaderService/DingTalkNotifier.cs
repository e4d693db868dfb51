/*
 * Posts plain-text messages as JSON to a DingTalk webhook URL, through an HttpClient supplied by
 * the container.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace OssBrinoTraUploaderService;

/// <summary>
/// 使用注入的 HttpClient 发送钉钉消息
/// </summary>
public class DingTalkNotifier
{
    private readonly HttpClient _client;

    public DingTalkNotifier(HttpClient client)
    {
        _client = client;
    }

    /// <summary>
    /// 发送钉钉文本消息
    /// </summary>
    /// <param name="content">要发送的文本内容</param>
    public async Task SendTextAsync(string url, string content)
    {
        // Worker's messages start with 备份说明, which contains 备份, so this prefix is never added to
        // them.
        if (!content.Contains("备份"))
        {
            content = "备份：" + content;
        }
        var body = new
        {
            msgtype = "text",
            text = new
            {
                content = content
            }
        };
        string json = JsonSerializer.Serialize(body);
        var response = await _client.PostAsync(url,
            new StringContent(json, Encoding.UTF8, "application/json"));
        // A non-2xx reply throws HttpRequestException. Worker catches it and logs it without
        // retrying.
        response.EnsureSuccessStatusCode();
    }
}
