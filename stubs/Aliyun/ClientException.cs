// 替身：Aliyun.Acs.Core.Exceptions 的 ClientException，带服务器应答的错误码和 RequestId。
using System;

namespace Aliyun.Acs.Core.Exceptions;

public class ClientException : Exception
{
    public ClientException(string errorCode, string errorMessage, string requestId)
        : base(errorMessage)
    {
        ErrorCode = errorCode;
        RequestId = requestId;
    }

    /// <summary>
    /// The SDK class also has an ErrorMessage property.
    /// </summary>
    public string ErrorCode { get; }
    public string RequestId { get; }
}
