#!/bin/bash
# Stand-in for the OCR pack build (ocr-pack.zip): the stand-in PaddleOCRSharp.dll plus inference/, whose models are tesseract's.
# usage: ocr-pack.sh PATH/TO/PaddleOCRSharp.dll OUT.zip
set -e
dll=$(realpath "$1"); out=$(realpath -m "$2")
t=$(mktemp -d); trap 'rm -rf "$t"' EXIT
mkdir "$t/inference"; cp "$dll" "$t/PaddleOCRSharp.dll"
echo "识别模型用的是 Debian 的 tesseract（chi_sim+eng），不在此目录；此目录只为让程序认出扩展包。" > "$t/inference/README.txt"
rm -f "$out"; cd "$t" && python3 -m zipfile -c "$out" PaddleOCRSharp.dll inference
