#!/usr/bin/env bash
# Builds the service and the stand-ins, lays out a run folder as Windows would hold it (install
# directory, registry values, the event log's key), and runs the service in the foreground under
# mono-service. SIGTERM or Ctrl-C stops it through OnStop.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
run=$(mktemp -d /tmp/elviza.XXXXXX)

dotnet build "$root/src/ElviZa.csproj" -nologo -v:q -o "$run/service"
make -s -C "$root/stubs" OUT="$run/stubs" install INSTALL="$run/install"
cp "$run/stubs/libkernel32.so" "$run/stubs/libagModInst.so" "$run/service/"
mkdir -p "$run/system" "$run/eventlog" "$run/objects"

# Mono keeps HKEY_LOCAL_MACHINE under MONO_REGISTRY_PATH, one values.xml per key.
software="$run/registry/LocalMachine/software/agilent/agilentiolibraries"
mkdir -p "$software" "$run/registry/LocalMachine/system/currentcontrolset/services/eventlog/agilentiolibraries"
cat > "$software/values.xml" <<XML
<values>
<value name="IolsInstallDir" type="string">$run/install</value>
<value name="IOLSVersionString" type="string">16.3.0</value>
<value name="AutoStartIOServer" type="int">1</value>
<value name="NkoWatchdogIntervalMilliseconds" type="int">5000</value>
<value name="NkoStartupTimeoutMilliseconds" type="int">30000</value>
<value name="NkoRestartDelayMilliseconds" type="int">500</value>
</values>
XML

export MONO_EVENTLOG_TYPE="local:$run/eventlog" MONO_REGISTRY_PATH="$run/registry" MONO_IOMAP=all
export KERNEL32_OBJECTS_DIR="$run/objects"
echo "event log:     $run/eventlog/AgilentIOLibraries (one file an entry)"
echo "named objects: $run/objects"
echo "registry:      $run/registry"

# Its own session keeps Ctrl-C away from mono-service; both signals reach it as SIGTERM.
setsid mono-service --debug -l:"$run/ElviZa.lock" -d:"$run/system" "$run/service/ElviZa.exe" &
service=$!
trap 'kill -TERM $service 2>/dev/null || true' INT TERM
wait $service || wait $service
