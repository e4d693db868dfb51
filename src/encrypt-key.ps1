# 用服务自身的 CryptoHelper.Encrypt 把新 RAM 用户的 AccessKey 加密成 ENC(...) 值，
# 密钥与向量取自机器环境变量 ENC_AES_KEY、ENC_AES_IV（与服务读取的方式相同）。
# 用法（在服务的输出目录中）：./encrypt-key.ps1 -AccessKeyId <Id> -AccessKeySecret <Secret> [-UpdateConfig]
# 带 -UpdateConfig 时写入同目录 appsettings.json 的 Oss 节，否则只打印。
param(
    [Parameter(Mandatory = $true)][string]$AccessKeyId,
    [Parameter(Mandatory = $true)][string]$AccessKeySecret,
    [switch]$UpdateConfig
)
$ErrorActionPreference = 'Stop'

Add-Type -Path (Join-Path $PSScriptRoot 'OssZipUploaderService.dll')
foreach ($name in 'ENC_AES_KEY', 'ENC_AES_IV') {
    if (-not [OssBrinoTraUploaderService.EnvReader]::GetMachineVariable($name)) {
        throw "未设置机器环境变量 $name，无法加密。"
    }
}
$encryptedId = [OssBrinoTraUploaderService.CryptoHelper]::Encrypt($AccessKeyId)
$encryptedSecret = [OssBrinoTraUploaderService.CryptoHelper]::Encrypt($AccessKeySecret)

if ($UpdateConfig) {
    $configPath = Join-Path $PSScriptRoot 'appsettings.json'
    $config = Get-Content $configPath -Raw -Encoding utf8 | ConvertFrom-Json
    $config.Oss.AccessKeyId = $encryptedId
    $config.Oss.AccessKeySecret = $encryptedSecret
    $config | ConvertTo-Json -Depth 10 | Set-Content $configPath -Encoding utf8
    Write-Host "已将加密后的 AccessKey 写入 $configPath"
}
else {
    Write-Output "AccessKeyId: $encryptedId"
    Write-Output "AccessKeySecret: $encryptedSecret"
}
