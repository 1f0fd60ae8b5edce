#!/usr/bin/env python3
# Stand-in for Windows' sc.exe, netstat.exe, icacls.exe, netsh and services.msc (chosen by the name
# it is called by), working on the stand-in machine's folder $PTB_HOST. Linux keeps only the low
# 8 bits of an exit code, so sc's codes (1060, …) are also printed as real sc prints them.
import glob, os, re, socket, sys

HOST = os.environ.get("PTB_HOST") or os.getcwd()
TOOL, ARGS = os.path.basename(sys.argv[0]).lower(), sys.argv[1:]
STATES = {1: "STOPPED", 2: "START_PENDING", 3: "STOP_PENDING", 4: "RUNNING", 5: "CONTINUE_PENDING", 6: "PAUSE_PENDING", 7: "PAUSED"}
STARTS = {0: "BOOT_START", 1: "SYSTEM_START", 2: "AUTO_START", 3: "DEMAND_START", 4: "DISABLED"}
ERRORS = {1056: "An instance of the service is already running.", 1058: "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it.",
          1060: "The specified service does not exist as an installed service.", 1061: "The service cannot accept control messages at this time.",
          1062: "The service has not been started.", 87: "The parameter is incorrect."}


def log(text):
    with open(os.path.join(HOST, "host.log"), "a", encoding="utf-8") as f:
        f.write(" ".join([TOOL] + ARGS) + f": {text}\n")


def sc():
    path = os.path.join(HOST, "services.tsv")
    rows = [line.split("\t") for line in open(path, encoding="utf-8").read().splitlines() if line.strip()]
    verb, name = (ARGS + ["", ""])[0].lower(), (ARGS + ["", ""])[1]
    row = next((r for r in rows if r[0].lower() == name.lower()), None)

    def fail(api, code):
        print(f"[SC] {api} FAILED {code}:\n\n{ERRORS[code]}\n")
        log(f"failed {code}")
        sys.exit(code)

    def status(state):
        print(f"\nSERVICE_NAME: {row[0]}\n        TYPE               : 10  WIN32_OWN_PROCESS\n"
              f"        STATE              : {state}  {STATES[state]}\n        WIN32_EXIT_CODE    : 0  (0x0)\n"
              f"        SERVICE_EXIT_CODE  : 0  (0x0)\n        CHECKPOINT         : 0x0\n        WAIT_HINT          : 0x0")

    if verb not in ("query", "qc", "start", "stop", "config"):
        print("DESCRIPTION:\n        SC is a command line program used for communicating with the Service Control Manager and services.")
        log("usage")
        sys.exit(1)
    if row is None:
        fail("EnumQueryServicesStatus:OpenService" if verb == "query" else "OpenService", 1060)
    state, start = int(row[1]), int(row[2])
    if verb == "query":
        status(state)
    elif verb == "qc":
        print(f"[SC] QueryServiceConfig SUCCESS\n\nSERVICE_NAME: {row[0]}\n        TYPE               : 10  WIN32_OWN_PROCESS\n"
              f"        START_TYPE         : {start}   {STARTS[start]}\n        ERROR_CONTROL      : 1   NORMAL\n        DISPLAY_NAME       : {row[0]}")
    elif verb == "start":
        if state != 1:
            fail("StartService", 1056)
        if start == 4:
            fail("StartService", 1058)
        status(2)
        row[1] = "4"
    elif verb == "stop":
        if state == 1:
            fail("ControlService", 1062)
        if state != 4:
            fail("ControlService", 1061)
        status(3)
        row[1] = "1"
    else:
        value = {"auto": 2, "demand": 3, "disabled": 4}.get(ARGS[3].lower() if len(ARGS) > 3 and ARGS[2].lower() == "start=" else "")
        if value is None:
            fail("ChangeServiceConfig", 87)
        row[2] = str(value)
        print("[SC] ChangeServiceConfig SUCCESS")
    if verb in ("start", "stop", "config"):
        open(path, "w", encoding="utf-8").writelines("\t".join(r) + "\n" for r in rows)
    log(f"state {row[1]} start {row[2]}")


def netstat():
    tcp_states = {1: "ESTABLISHED", 2: "SYN_SENT", 3: "SYN_RECEIVED", 4: "FIN_WAIT_1", 5: "FIN_WAIT_2", 6: "TIME_WAIT", 7: "CLOSED",
                  8: "CLOSE_WAIT", 9: "LAST_ACK", 10: "LISTENING", 11: "CLOSING"}
    owners = {}
    for fd in glob.glob("/proc/[0-9]*/fd/*"):
        try:
            match = re.match(r"socket:\[(\d+)\]", os.readlink(fd))
        except OSError:
            continue
        if match:
            owners.setdefault(match.group(1), fd.split("/")[2])

    def endpoint(text, family):
        address, port = text.split(":")
        raw = b"".join(bytes.fromhex(address[i:i + 8])[::-1] for i in range(0, len(address), 8))
        shown = socket.inet_ntop(family, raw)
        return f"{shown}:{int(port, 16)}" if family == socket.AF_INET else f"[{shown}]:{int(port, 16)}"

    print("\nActive Connections\n\n  Proto  Local Address          Foreign Address        State           PID")
    for table, family in (("/proc/net/tcp", socket.AF_INET), ("/proc/net/tcp6", socket.AF_INET6)):
        if not os.path.exists(table):
            continue
        for line in open(table).read().splitlines()[1:]:
            f = line.split()
            state = tcp_states.get(int(f[3], 16), "UNKNOWN")
            print(f"  {'TCP':<7}{endpoint(f[1], family):<23}{endpoint(f[2], family):<23}{state:<16}{owners.get(f[9], '0')}")
    log("listed")


def icacls():
    folder = os.path.join(HOST, ARGS[0].replace("\\", "/")) if ARGS else ""
    if not ARGS or not os.path.isdir(folder):
        print(f"{ARGS[0] if ARGS else ''}: The system cannot find the file specified.\nSuccessfully processed 0 files; Failed processing 1 files", file=sys.stderr)
        log("not found")
        sys.exit(2)
    count = 1 + (sum(len(d) + len(f) for _, d, f in os.walk(folder)) if "/t" in [a.lower() for a in ARGS] else 0)
    print(f"Successfully processed {count} files; Failed processing 0 files")
    log(f"processed {count}")


def netsh():
    words = [a.lower() for a in ARGS[:4]]
    pairs = [a for a in ARGS if "=" in a and a.lower() != "new"]
    if words[:2] != ["advfirewall", "firewall"] or words[2:3] not in (["set"], ["add"]) or not pairs:
        print("The following command was not found: " + " ".join(ARGS) + ".")
        log("unknown command")
        sys.exit(1)
    path = os.path.join(HOST, "firewall.tsv")
    rules = dict(line.split("\t", 1) for line in open(path, encoding="utf-8").read().splitlines()) if os.path.exists(path) else {}
    key, rest = pairs[0], "\t".join(pairs[1:])
    rules[key] = rest
    with open(path, "w", encoding="utf-8") as f:
        f.writelines(f"{k}\t{v}\n" for k, v in rules.items())
    print(("\nUpdated 1 rule(s).\n" if words[2] == "set" else "") + "Ok.\n")
    log("recorded " + key)


def services_msc():
    log("window opened")


{"sc.exe": sc, "netstat.exe": netstat, "icacls.exe": icacls, "netsh": netsh, "services.msc": services_msc}[TOOL]()
