using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace OssZipUploaderService.Tests;

/// <summary>
/// 在空闲的回环端口上启动 stubs/ 中的替身服务器（OSS、STS、钉钉机器人），并收集它的输出。
/// </summary>
public sealed class StandIn : IDisposable
{
    public const string KeyId = "LTAI-test-key";
    public const string KeySecret = "test-key-secret";

    private readonly StringBuilder _output = new StringBuilder();
    private readonly Process _server;

    public StandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 makes the system pick a free port; stopping the listener releases it so the
        // server can bind it.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = "http://127.0.0.1:" + port;
        Store = Directory.CreateTempSubdirectory().FullName;
        // 替身服务器在它自己的输出目录：stubs/StandInServer/bin/<配置>/<框架>
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        // From a test output folder such as
        // tests/OssZipUploaderService.Tests/bin/Debug/<framework>, five steps up reach the
        // repository root, and the server's bin reuses the same configuration and framework folder
        // names.
        var server = Path.Combine(output.FullName, "../../../../../stubs/StandInServer/bin", output.Parent.Name, output.Name);
        _server = Start(Path.Combine(server, "StandInServer.dll"),
            $"--urls {Url} --store {Store} --key {KeyId} --secret {KeySecret}", new Dictionary<string, string>(), _output);
        // Polls every 100 ms until a TCP connect succeeds; the filter lets the 101st
        // SocketException escape, so the constructor fails after about 10 seconds.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException) when (tries < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string Url { get; }
    public string Store { get; }

    public string Output
    {
        // Locks the same builder that the output handlers lock, because they append from other
        // threads.
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>
    /// 以用户的方式启动测试输出目录中的程序：dotnet 程序.dll，工作目录即内容根。
    /// </summary>
    public static Process Start(string dll, string arguments, Dictionary<string, string> environment, StringBuilder output)
    {
        var info = new ProcessStartInfo("dotnet", dll + " " + arguments)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // info.Environment starts as a copy of this process's environment, so the variables set by
        // SetMachineAesKey reach the child; these entries add to it or override it.
        foreach (var pair in environment)
            info.Environment[pair.Key] = pair.Value;
        var process = new Process { StartInfo = info };
        // Data is null when a stream closes, which appends only a line break.
        DataReceivedEventHandler collect = (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public void Dispose()
    {
        // Kills the whole process tree, then removes the store with everything the server wrote.
        _server.Kill(true);
        Directory.Delete(Store, true);
    }

    /// <summary>
    /// Runs when the test assembly loads, before any test code.
    /// </summary>
    [ModuleInitializer]
    internal static void SetMachineAesKey()
    {
        // CryptoHelper 在首次使用时读取，所以在任何测试之前设置（非 Windows 上注册表替身读本进程环境）
        Environment.SetEnvironmentVariable("ENC_AES_KEY", "0123456789abcdef0123456789abcdef");
        Environment.SetEnvironmentVariable("ENC_AES_IV", "fedcba9876543210");
    }
}
