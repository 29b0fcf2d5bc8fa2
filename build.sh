#!/usr/bin/env bash
# Builds everything (native stand-in, stubs, program, tests) and runs the tests. Any build error
# fails it. The server tests need the IMAP and WebDAV servers that .ci/run starts (VELLAZA_TEST_*).
set -euo pipefail
cd "$(dirname "$0")"

cmake -S stubs/TestSharedLibrary -B stubs/TestSharedLibrary/build -DCMAKE_BUILD_TYPE=Release
cmake --build stubs/TestSharedLibrary/build

for p in stubs/*/*.csproj; do
  dotnet build "$p" -nologo -v q
done

dotnet build src/CysaTia/CysaTia.csproj -nologo -v q
dotnet build tests/CysaTia.Tests -nologo -v q

# The tests trust the test servers' certificate through SSL_CERT_FILE (only for the test run).
env ${VELLAZA_TEST_SSL_CERT_FILE:+SSL_CERT_FILE=$VELLAZA_TEST_SSL_CERT_FILE} \
  dotnet test tests/CysaTia.Tests --no-build -nologo
