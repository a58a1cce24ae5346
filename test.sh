#!/usr/bin/env bash
# Builds DordaVio, the relay stand-in and the user32 stand-in, starts the relay stand-in on
# loopback unless one already listens, and runs every self-test mode under Xvfb.
set -u
cd "$(dirname "$0")"
dotnet build Dordavio.csproj -nologo -v q || exit 1
gcc -shared -fPIC -o bin/libuser32.so stubs/user32/user32.c || exit 1
work=$(mktemp -d)
# Each run gets its own LocalApplicationData, and SendInput's stand-in records into a file.
export LD_LIBRARY_PATH="$PWD/bin" XDG_DATA_HOME="$work/data" DORDAVIO_INPUT_LOG="$work/input.txt"
listening() { (exec 3<>/dev/tcp/127.0.0.1/7443) 2>/dev/null; }
relay=
if ! listening; then
    mono bin/relay/Relay.exe >"$work/relay.log" 2>&1 &
    relay=$!
    for _ in $(seq 50); do listening && break; sleep 0.2; done
fi
passed=0 failed=0
for mode in "" --streaming --consent --desktop --render; do
    report="$work/report${mode:---default}.txt"
    echo "== --smoke-test ${mode:-(integration)}"
    xvfb-run -a -s "-screen 0 1600x900x24" mono bin/Dordavio.exe --smoke-test "$report" $mode
    code=$?
    lines=$(sed 's/^\xEF\xBB\xBF//' "$report" 2>/dev/null | grep -E '^(PASS|FAIL)')
    [ -n "$lines" ] && echo "$lines"
    pass=$(grep -c '^PASS' <<<"$lines") fail=$(grep -c '^FAIL' <<<"$lines")
    if [ "$code" != 0 ] || [ "$pass" = 0 ]; then
        [ "$fail" = 0 ] && fail=1
        echo "mode ${mode:-(integration)} exited with $code:"; cat "$report" 2>/dev/null
    fi
    passed=$((passed + pass)) failed=$((failed + fail))
done
[ -n "$relay" ] && kill "$relay"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
