#!/usr/bin/env bash
# Starts the PostFinance Checkout API stand-in and the example nopCommerce host together.
# Ctrl-C stops both.
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 DOTNET_SKIP_FIRST_TIME_EXPERIENCE=1

dotnet build stubs/PostFinanceCheckout/PostFinanceCheckout.Stub.csproj
dotnet build example/Example.csproj

pids=()
stop() {
    trap - INT TERM EXIT
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait 2>/dev/null || true
}
trap stop INT TERM EXIT

# each program runs in its project folder, so it reads its own appsettings.json
(cd stubs/PostFinanceCheckout && exec dotnet bin/Debug/net10.0/PostFinanceCheckout.Stub.dll) &
pids+=($!)
(cd example && exec dotnet bin/Debug/net10.0/Example.dll) &
pids+=($!)

# wait until both answer (any HTTP status)
for _ in $(seq 1 120); do
    if curl -s -o /dev/null http://127.0.0.1:5081/ && curl -s -o /dev/null http://127.0.0.1:5080/; then
        echo "API stand-in: http://127.0.0.1:5081/api/ (shopper pages https://127.0.0.1:5443/)"
        echo "Example shop: http://127.0.0.1:5080/ (admin: http://127.0.0.1:5080/Admin/PostFinanceCheckoutSettings/Configure)"
        echo "Ctrl-C stops both."
        break
    fi
    for pid in "${pids[@]}"; do kill -0 "$pid" 2>/dev/null || { echo "a program ended during start" >&2; exit 1; }; done
    sleep 0.5
done

# when either program ends, stop the other
wait -n
