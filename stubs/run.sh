#!/usr/bin/env bash
# 在 127.0.0.1 上启动 OSS、STS 与钉钉机器人的替身服务器，再在前台启动服务（src/ 的真实 Program）并指向它。
# 用法：stubs/run.sh [备份目录] [日志文件]（也可用 Oss__backupFolderPath、Oss__logFile）；Ctrl-C 同时结束两者。
set -e
cd "$(dirname "$0")/.."
port=${STANDIN_PORT:-18080}
store=${STANDIN_STORE:-/tmp/oss-stand-in}
key=LTAI5tStandInKeyId
secret=StandInKeySecret

folder=${1:-${Oss__backupFolderPath:?请给出备份目录}}
export Oss__backupFolderPath=$(realpath "$folder")
export Oss__logFile=$(realpath -m "${2:-${Oss__logFile:-$store/service.log}}")
export Oss__Endpoint=http://127.0.0.1:$port
export Oss__StsEndpoint=http://127.0.0.1:$port
export Oss__WebhookUrl=http://127.0.0.1:$port/robot/send
export Oss__AccessKeyId=${Oss__AccessKeyId-$key}
export Oss__AccessKeySecret=${Oss__AccessKeySecret-$secret}

dotnet build stubs/StandInServer -v q -nologo
dotnet stubs/StandInServer/bin/Debug/net10.0/StandInServer.dll \
    --urls "http://127.0.0.1:$port" --store "$store" --key "$key" --secret "$secret" &
trap 'kill $! 2>/dev/null' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done

echo "对象存到：$store/<Bucket>/backupBrinoTra/$(basename "$Oss__backupFolderPath").zip"
echo "服务日志：$Oss__logFile"
echo "机器人消息：$store/robot.txt"
dotnet run --project src
