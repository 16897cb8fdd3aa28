#!/bin/bash
# Builds both programs (the app embeds the updater) and the Win32 stand-ins, then runs NudgeLink's
# self-test under Xvfb with a fresh HOME. Prints the PASS lines and a closing "N passed, N failed".
set -e
cd "$(dirname "$0")"
dotnet build NudgeLink/NudgeLink.csproj -nologo -v quiet
stubs/mono-run --build
result=$(mktemp); home=$(mktemp -d); rc=0
HOME="$home" xvfb-run -a stubs/mono-run NudgeLink/bin/Debug/net48/NudgeLink.exe --self-test "$result" || rc=$?
tr -d '\r' < "$result"; echo
# Tests.Run stops at the first failed check, so a failed run counts one failure.
echo "$(grep -c '^PASS ' "$result" || true) passed, $((rc == 0 ? 0 : 1)) failed"
rm -rf "$result" "$home"
exit $rc
