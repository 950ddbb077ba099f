#!/usr/bin/env bash
# Builds the native stand-ins under stubs/ and every managed project, then runs the tests.
# Usage: ./build.sh         build and test
#        ./build.sh build   build only
set -euo pipefail
cd "$(dirname "$0")"
if [ -f stubs/CMakeLists.txt ]; then
  cmake -S stubs -B build/native -DCMAKE_BUILD_TYPE=Release >/dev/null
  cmake --build build/native -j "$(nproc)"
fi
dotnet build DORDEREN.slnx -nologo -clp:NoSummary
if [ "${1:-test}" = test ]; then
  xvfb-run -a dotnet test DORDEREN.slnx --no-build -nologo --logger "console;verbosity=normal"
fi
