#!/bin/bash
# Starts the controller here: builds it and the board stand-in, fills /FlashDisk with the files of
# the shipped flash image that are missing there, then runs the program in the foreground; the
# console is the front panel of the board stand-in (see README).
set -e
cd "$(dirname "$0")"
dotnet build SelroVik/SelroVik.csproj -v q -nologo
out=SelroVik/bin/Debug/net48
gcc -shared -fPIC -O2 -o $out/libboard.so stubs/board.c -lpthread
cp Plant/PXA.dll.config $out/
mkdir -p /FlashDisk
cp -rn SelroVik/FlashDisk/. /FlashDisk/
cd $out
MONO_IOMAP=all LANG=fr_FR.UTF-8 exec mono SelroVik.exe
