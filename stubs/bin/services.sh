# Sourced by the stand-ins sc and net (not run itself): the Windows services this machine knows, each
# run under Debian's mono-service, which keeps the service's process id in its lock file.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)

# The service's proper name and program; nothing for a name that isn't installed (or not built).
service_lookup() {
    case "${1,,}" in
        overlapsprotrial) name=OVERLAPSProTrial; exe=$ROOT/zentenix.lapsui.service/bin/Debug/net48/zentenix.lapsui.service.exe ;;
        *) return 1 ;;
    esac
    [ -f "$exe" ]
}

# mono-service -l: lock file; the service runs while the process it names does.
service_lock() { echo "/tmp/$1.lock"; }
service_pid() {
    local pid
    pid=$(cat "$(service_lock "$1")" 2>/dev/null) && [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null && echo "$pid"
}
