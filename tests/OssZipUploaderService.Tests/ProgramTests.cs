/*
 * Starts the built service as its own dotnet process with chosen environment variables. It checks
 * that bad settings make the service exit with a nonzero code after printing the matching message.
 * It also checks that CryptoHelper round-trips an encrypted value.
 */
using System.Collections.Generic;
using System.Text;
using OssBrinoTraUploaderService;
using Xunit;

namespace OssZipUploaderService.Tests;

public class ProgramTests
{
    private static (int ExitCode, string Output) RunService(Dictionary<string, string> environment)
    {
        var output = new StringBuilder();
        using var process = StandIn.Start("OssZipUploaderService.dll", "", environment, output);
        Assert.True(process.WaitForExit(30000), "服务应因配置无效而立即停止");
        // The timed wait can return before the redirected output handlers finish; this untimed
        // wait lets them drain, so the returned output is complete.
        process.WaitForExit();
        return (process.ExitCode, output.ToString());
    }

    [Fact]
    public void BadSettingsStopTheServiceWithTheirMessage()
    {
        var noBucket = RunService(new Dictionary<string, string>
        {
            ["Oss__Bucket"] = "", ["Oss__AccessKeyId"] = "id", ["Oss__AccessKeySecret"] = "secret"
        });
        Assert.NotEqual(0, noBucket.ExitCode);
        Assert.Contains("请配置 Oss:Endpoint 和 Oss:Bucket。", noBucket.Output);

        // 随附的 appsettings.json 不含 AccessKey
        var noKey = RunService(new Dictionary<string, string>());
        Assert.NotEqual(0, noKey.ExitCode);
        Assert.Contains("请先使用 encrypt-key.ps1 -UpdateConfig 填写完整的新 RAM 用户 AccessKey。", noKey.Output);
        Assert.DoesNotContain("请配置 Oss:Endpoint", noKey.Output);
    }

    [Fact]
    public void EncryptedValuesDecryptAndPlainValuesPassUnchanged()
    {
        var encrypted = CryptoHelper.Encrypt("LTAI-plain-key");
        Assert.StartsWith("ENC(", encrypted);
        Assert.DoesNotContain("LTAI-plain-key", encrypted);
        Assert.Equal("LTAI-plain-key", CryptoHelper.Decrypt(encrypted));
        Assert.Equal("LTAI-plain-key", CryptoHelper.Decrypt("LTAI-plain-key"));
    }
}
