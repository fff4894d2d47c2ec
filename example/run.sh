#!/usr/bin/env bash
# Builds the example host and the stand-in servers, starts the stand-ins on 127.0.0.1, runs the
# example against them with sample connector settings and the arguments given, then stops them.
set -eu
cd "$(dirname "$0")/.."
dotnet build example/Example.csproj -v q -nologo -clp:NoSummary
dotnet build stubs/Servers/Servers.csproj -v q -nologo -clp:NoSummary
mono stubs/Servers/bin/Debug/net48/Servers.exe 14330 18080 merchant secret &
trap "kill $!" EXIT
sleep 2
mono example/bin/Debug/net48/Example.exe \
  "setting:Secure Token Request Url=http://127.0.0.1:18080/token" "setting:Hand-off Url=http://127.0.0.1:18080/handoff" \
  "setting:Username=merchant" "setting:Password=secret" "setting:Supplier Business Code=SUP1" "setting:Community Code=COMM1" \
  "setting:Return Url=https://forms.test/return" "setting:Server Return Url=https://forms.test/server" \
  "setting:Error Email To Address=errors@forms.test" "setting:Whitelist Ip Address=127.0.0.1" "$@"
