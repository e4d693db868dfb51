// 替身：Aliyun.Acs.Core.Http 中服务用到的枚举。
namespace Aliyun.Acs.Core.Http;

public enum ProtocolType
{
    HTTP,
    HTTPS
}

public enum MethodType
{
    /// <summary>
    /// The SDK's MethodType also has PUT, DELETE and others.
    /// </summary>
    GET,
    POST
}
