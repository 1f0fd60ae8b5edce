# Sourced by start.sh and test.sh (ROOT set): builds the stand-in libraries, links the stand-in
# tools under the names the program calls, makes the stand-in machine's folder from
# stubs/windows/template/ when missing, and exports what the program and the stand-ins read. start_site starts the driver-site stand-in (inside the network namespace).
mkdir -p "$ROOT/.host/lib"
for lib in winspool.drv user32.dll; do
  src="$ROOT/stubs/windows/${lib%%.*}.c"
  out="$ROOT/.host/lib/lib$lib.so"
  [ "$out" -nt "$src" ] || gcc -shared -fPIC -O2 -o "$out" "$src"
done
export PTB_HOST="${PTB_HOST:-$ROOT/.host/machine}"
export PTB_TEMPLATE="$ROOT/stubs/windows/template"
[ -d "$PTB_HOST" ] || { mkdir -p "$PTB_HOST"; cp -a "$PTB_TEMPLATE/." "$PTB_HOST/"; }
mkdir -p "$PTB_HOST/home"
mkdir -p "$ROOT/.host/bin"
for tool in rundll32.exe cscript.exe explorer.exe control.exe printmanagement.msc; do ln -sf "$ROOT/stubs/windows/printhost.py" "$ROOT/.host/bin/$tool"; done
for tool in sc.exe netstat.exe icacls.exe netsh services.msc; do ln -sf "$ROOT/stubs/windows/syshost.py" "$ROOT/.host/bin/$tool"; done
export PATH="$ROOT/.host/bin:$PATH"
export LD_LIBRARY_PATH="$ROOT/.host/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_REGISTRY_PATH="$PTB_HOST/registry" HOME="$PTB_HOST/home" MONO_IOMAP=all
export PRINTERTOOLBOX_DRIVER_SITE=http://127.0.0.1:18080

start_site() {
  python3 "$ROOT/stubs/driversite/server.py" --port 18080 >"$ROOT/.host/driversite.log" 2>&1 &
  SITE_PID=$!
  trap 'kill $SITE_PID 2>/dev/null' EXIT
  for _ in $(seq 50); do
    python3 -c 'import socket; socket.create_connection(("127.0.0.1", 18080), 0.2)' 2>/dev/null && return
    sleep 0.1
  done
  echo "driver-site stand-in did not start" >&2
}
