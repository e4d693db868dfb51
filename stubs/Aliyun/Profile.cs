// 替身：Aliyun.Acs.Core.Profile 的 DefaultProfile，保存地域和用于签名的 AccessKey。
namespace Aliyun.Acs.Core.Profile;

public class DefaultProfile
{
    internal string RegionId { get; private set; }
    internal string AccessKeyId { get; private set; }
    internal string AccessKeySecret { get; private set; }

    public static DefaultProfile GetProfile(string regionId, string accessKeyId, string secret)
    {
        return new DefaultProfile { RegionId = regionId, AccessKeyId = accessKeyId, AccessKeySecret = secret };
    }
}
