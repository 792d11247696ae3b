#!/usr/bin/env bash
# 启动高企工作台：需要时先构建，再起 stubs/ 里的替身（本机回环服务、Edge 与资源管理器），最后在当前显示上打开 GqDesk.exe。
set -eu
cd "$(dirname "$0")"
here=$(pwd)
[ -f bin/Release/GqDesk.exe ] && [ -f stubs/Server/bin/Release/Server.exe ] || ./build.sh --no-test
# Linux 上内置的数据根是 Windows 盘符路径，没设就放到家目录下
export GQ_DATA_ROOT="${GQ_DATA_ROOT:-$HOME/高企工作台}"
# explorer.exe 替身放进 PATH；msedge.exe 替身链到 Pdf.EdgePath 在 Mono 下查找的那个文件名（带反斜杠），
# 以及 Process.Start 把反斜杠换成 / 后真正去执行的路径
export PATH="$here/stubs:$PATH"
mkdir -p "$HOME/.local/share/Microsoft/Edge/Application"
ln -sf "$here/stubs/msedge.exe" "$HOME/.local/share/Microsoft\\Edge\\Application\\msedge.exe"
ln -sf "$here/stubs/msedge.exe" "$HOME/.local/share/Microsoft/Edge/Application/msedge.exe"
port="${GQ_STUB_PORT:-8765}"
mono stubs/Server/bin/Release/Server.exe "$port" &
srv=$!
trap 'kill $srv 2>/dev/null || true' EXIT
mono bin/Release/GqDesk.exe
