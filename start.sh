#!/usr/bin/env bash
# Starts the relay stand-in unless one already listens on its port, then DordaVio on the current
# display. The relay stand-in keeps running after DordaVio ends, for other copies.
cd "$(dirname "$0")"
if [ ! -f bin/Dordavio.exe ] || [ ! -f bin/libuser32.so ]; then
    dotnet build Dordavio.csproj -nologo -v q && gcc -shared -fPIC -o bin/libuser32.so stubs/user32/user32.c || exit 1
fi
export LD_LIBRARY_PATH="$PWD/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if ! (exec 3<>/dev/tcp/127.0.0.1/7443) 2>/dev/null; then
    nohup mono bin/relay/Relay.exe >bin/relay/relay.log 2>&1 &
    sleep 2
fi
exec mono bin/Dordavio.exe "$@"
