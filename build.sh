#!/usr/bin/env bash
# Builds the stand-in ole32 (out/libole32.so), src/, stubs/, example/ and tests/ into out/.
#   bash build.sh                              build
#   bash build.sh test                         build, then run the tests (under xvfb-run)
#   bash build.sh run JOB [Name=Value ...]     start the host example (after a build)
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ "$1" = run ]; then
	shift
	exec mono out/example/Example.exe "$@"
fi
mkdir -p out
gcc -Wall -shared -fPIC -o out/libole32.so stubs/ole32.c
dotnet build example -c Release -o out/example -nologo -v q
dotnet build tests -c Release -o out/tests -nologo -v q
if [ "$1" = test ]; then
	packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
	exec xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" out/tests/Tests.dll
fi
