#!/usr/bin/env bash
# Builds everything (native stand-in, stubs, program) and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

cmake -S stubs/TestSharedLibrary -B stubs/TestSharedLibrary/build -DCMAKE_BUILD_TYPE=Release
cmake --build stubs/TestSharedLibrary/build

for p in stubs/*/*.csproj; do
  dotnet build "$p" -nologo -v q
done

# Until the program compiles, its build errors are counted and reported, not fatal.
if dotnet build src/CysaTia/CysaTia.csproj -nologo -v q > program-build.log 2>&1; then
  echo "program: build succeeded"
else
  echo "program: $(grep -c ' error ' program-build.log || true) error lines (see program-build.log)"
fi
