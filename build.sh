#!/usr/bin/env bash
# 构建程序、stubs/ 里的替身与测试，再在 Mono 下跑测试；任何一步失败即非零退出。
#   ./build.sh            构建并测试
#   ./build.sh --no-test  只构建（run.sh 用）
set -euo pipefail
cd "$(dirname "$0")"
dotnet build GqDesk.csproj -c Release -nologo -v q
dotnet build stubs/Server/Server.csproj -c Release -nologo -v q
bash stubs/ocr-pack.sh bin/Release/PaddleOCRSharp.dll bin/Release/ocr-pack.zip
[ "${1:-}" = "--no-test" ] && exit 0
dotnet build tests/GqDesk.Tests.csproj -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# 测试里有开窗体的，统一放在 xvfb 下跑
xvfb-run -a mono "$runner" tests/bin/Release/GqDesk.Tests.dll -noshadow -parallel none
