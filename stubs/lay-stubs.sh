#!/bin/bash
# Lays the stand-ins in the working folder DIR under the Windows paths the code names. Under Mono,
# File.Exists reads such a relative path as one file name, backslashes included, while
# Process.Start turns the backslashes into folders, so each is laid both ways. Mono's
# ProgramFilesX86 is empty, so the signtool lookup searches "Windows Kits/10/bin" in DIR.
# Usage: stubs/lay-stubs.sh DIR
set -e
stubs="$(cd "$(dirname "$0")" && pwd)"
cd "$1"

lay() # WINDOWS_PATH STUB
{
    ln -sfn "$stubs/$2" "$1"
    mkdir -p "$(dirname "${1//\\//}")"
    ln -sfn "$stubs/$2" "${1//\\//}"
}

lay 'C:\Program Files\Microsoft Visual Studio\2022\Community\Msbuild\Current\Bin\MSBuild.exe' MSBuild.exe
mkdir -p 'Windows Kits/10/bin/10.0.22621.0/x64'
ln -sfn "$stubs/signtool.exe" 'Windows Kits/10/bin/10.0.22621.0/x64/signtool.exe'
