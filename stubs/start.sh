#!/bin/sh
# Starts TaskbarObvofen under Mono on Linux, with the Windows stand-in in place of the host:
# builds the program and libwinhost.so, puts the library and its dllmap beside the exe,
# creates the HKCU Run key (Windows always has it, Mono's registry has not) and runs the exe.
set -e
cd "$(dirname "$0")/.."
dotnet build TaskbarObvofen.csproj -nologo -v quiet
out=bin/Debug/net48
gcc -shared -fPIC -o "$out/libwinhost.so" stubs/winhost.c -lgdiplus
cp stubs/TaskbarObvofen.exe.config "$out/"
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
exec mono "$out/TaskbarObvofen.exe"
