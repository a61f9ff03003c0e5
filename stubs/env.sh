# Sourced by test.sh and start.sh: builds the stand-ins for Windows (WMI and kernel32) and puts them where Mono
# looks first, so the app's Windows calls reach them instead of Mono's own.
mkdir -p build/stubs
cc -shared -fPIC -o build/stubs/libkernel32.so stubs/kernel32.c
dotnet build stubs/System.Management -nologo -v q
export MONO_PATH="$PWD/build/stubs" LD_LIBRARY_PATH="$PWD/build/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
