#!/usr/bin/env python3
# Stand-in for Windows' rundll32.exe printui.dll,PrintUIEntry, cscript.exe (prnport.vbs, prnmngr.vbs),
# explorer.exe, control.exe and printmanagement.msc (chosen by the name it is called by), working on
# the stand-in machine's folder $PTB_HOST. Mono splits the program's Windows-quoted arguments by
# shell rules, which turns a quoted "\\host\share" into "\host\share": unc() puts the backslash back.
import datetime, getpass, glob, os, re, sys

HOST = os.environ.get("PTB_HOST") or os.getcwd()
TOOL, ARGS = os.path.basename(sys.argv[0]).lower(), sys.argv[1:]
DRIVER_PATH = "C:\\Windows\\System32\\spool\\DRIVERS\\x64\\3\\UNIDRV.DLL"
LOCAL_ATTRIBUTES = "2624"  # LOCAL | DO_COMPLETE_FIRST | ENABLE_BIDI


def log(text):
    with open(os.path.join(HOST, "host.log"), "a", encoding="utf-8") as f:
        f.write(" ".join([TOOL] + ARGS) + f": {text}\n")


def fail(text):
    print(text, file=sys.stderr)
    log("failed: " + text)
    sys.exit(1)


def rows(name):
    path = os.path.join(HOST, name)
    return [line.split("\t") for line in open(path, encoding="utf-8").read().splitlines() if line.strip()] if os.path.exists(path) else []


def find(name, key):
    return next((r for r in rows(name) if r[0].lower() == key.lower()), None)


def add(name, row):
    with open(os.path.join(HOST, name), "a", encoding="utf-8") as f:
        f.write("\t".join(row) + "\n")


def unc(name):
    return "\\" + name if name.startswith("\\") and not name.startswith("\\\\") else name


def options(args, valued):
    result, i = {}, 0
    while i < len(args):
        key = args[i].lower()
        result[key] = args[i + 1] if key in valued and i + 1 < len(args) else True
        i += 2 if key in valued else 1
    return result


def spooler():
    if not any(r[0].lower() == "spooler" and r[1:2] == ["4"] for r in rows("services.tsv")):
        fail("打印后台处理程序服务没有运行。")


def inf_model(path):
    """The first model of the INF's first manufacturer, its %strings% expanded."""
    data = open(path, "rb").read()
    text = data.decode("utf-16") if data[:2] in (b"\xff\xfe", b"\xfe\xff") else data.decode("utf-8-sig", "replace")
    sections, current = {}, None
    for line in text.splitlines():
        line = line.split(";")[0].strip()
        if line.startswith("[") and line.endswith("]"):
            current = sections.setdefault(line[1:-1].strip().lower(), [])
        elif line and current is not None:
            current.append([part.strip() for part in line.split("=", 1)])
    strings = {e[0].lower(): e[1].strip('"') for e in sections.get("strings", []) if len(e) == 2}
    for entry in sections.get("manufacturer", []):
        names = [n.strip() for n in entry[-1].split(",")]
        for section in [f"{names[0]}.{d}" for d in names[1:]] + names[:1]:
            for model in sections.get(section.lower(), []):
                return re.sub(r"%([^%]+)%", lambda m: strings.get(m.group(1).lower(), m.group(0)), model[0]).strip('"')
    return None


def printui():
    if not ARGS or ARGS[0].lower() != "printui.dll,printuientry":
        fail("rundll32: 只支持 printui.dll,PrintUIEntry")
    o = options(ARGS[1:], ("/n", "/f", "/b", "/r", "/m"))
    name = unc(o["/n"]) if isinstance(o.get("/n"), str) else ""
    if "/in" in o:
        spooler()
        share = find("shares.tsv", name) or fail(f"Windows 无法连接到打印机 {name}：找不到打印机。")
        if not find("printers.tsv", share[0]):
            add("printers.tsv", [share[0], share[1], share[0], share[0].split("\\")[-1], "", "", "536", "0"])
        if not find("drivers.tsv", share[1]):
            add("drivers.tsv", [share[1], "Windows x64", DRIVER_PATH, "3"])
        log("connected " + share[0])
    elif "/k" in o:
        spooler()
        printer = find("printers.tsv", name) or fail(f"打印机名称无效：{name}")
        spool = os.path.join(HOST, "spool", "PRINTERS")
        os.makedirs(spool, exist_ok=True)
        files = [re.match(r"(\d+)\.spl$", os.path.basename(p), re.I) for p in glob.glob(os.path.join(spool, "*"))]
        job = max([int(r[1]) for r in rows("jobs.tsv")] + [int(m.group(1)) for m in files if m], default=0) + 1
        data = f"%!PS-Adobe-3.0\n%%Title: 测试页 - {printer[0]}\nshowpage\n%%EOF\n".encode()
        with open(os.path.join(spool, f"{job:05d}.SPL"), "wb") as f:
            f.write(data)
        add("jobs.tsv", [printer[0], str(job), "测试页", getpass.getuser(), "0", "1", str(len(data)),
                         datetime.datetime.now().strftime("%Y-%m-%dT%H:%M:%S")])
        log(f"test page job {job}")
    elif "/if" in o:
        spooler()
        inf = o.get("/f") if isinstance(o.get("/f"), str) else ""
        model = (inf_model(inf) if os.path.isfile(inf) else None) or fail(f"无法从 {inf} 读取打印机型号")
        printer = o["/b"] if isinstance(o.get("/b"), str) else model
        port = o["/r"] if isinstance(o.get("/r"), str) else "USB001"
        if not find("ports.tsv", port):
            fail(f"端口 {port} 不存在")
        if find("printers.tsv", printer):
            fail(f"打印机 {printer} 已存在")
        if not find("drivers.tsv", model):
            add("drivers.tsv", [model, "Windows x64", DRIVER_PATH, "3"])
        add("printers.tsv", [printer, model, port, "", "", "", LOCAL_ATTRIBUTES, "0"])
        log(f"installed {model} as {printer} on {port}")
    elif "/o" in o or "/p" in o:
        find("printers.tsv", name) or fail(f"打印机名称无效：{name}")
        log("window opened")
    elif "/il" in o or "/s" in o:
        log("window opened")
    else:
        fail("PrintUIEntry: 不支持的参数")


def cscript():
    args = [a for a in ARGS if not a.startswith("//")]
    script = os.path.basename(args[0].replace("\\", "/")).lower() if args else ""
    o = options(args[1:], ("-r", "-h", "-o", "-n", "-p", "-m"))
    if script == "prnport.vbs" and "-a" in o:
        spooler()
        port, address, protocol, number = (str(o.get(k, d)) for k, d in (("-r", ""), ("-h", ""), ("-o", "raw"), ("-n", "9100")))
        if not port or not address or protocol.lower() not in ("raw", "lpr") or not number.isdigit():
            fail("输入错误：需要 -r 端口名 -h 地址 -o raw|lpr -n 端口号")
        if not find("ports.tsv", port):
            add("ports.tsv", [port, "Standard TCP/IP Port", "标准 TCP/IP 端口"])
        # Mono keeps HKLM under MONO_REGISTRY_PATH, every part lower-case, "TCP/IP" split at the slash.
        key = os.path.join(os.environ.get("MONO_REGISTRY_PATH") or os.path.join(HOST, "registry"), "LocalMachine", "system",
                           "currentcontrolset", "control", "print", "monitors", "standard tcp", "ip port", "ports", port.lower())
        os.makedirs(key, exist_ok=True)
        with open(os.path.join(key, "values.xml"), "w", encoding="utf-8") as f:
            f.write(f'<values>\n<value name="HostName"\ntype="string">{address}</value>\n<value name="PortNumber"\ntype="int">{int(number)}</value>\n'
                    f'<value name="Protocol"\ntype="int">{1 if protocol.lower() == "raw" else 2}</value>\n</values>')
        print(f"已创建/更新端口 {port}")
        log("port added")
    elif script == "prnmngr.vbs" and "-a" in o:
        spooler()
        printer, driver, port = (str(o.get(k, "")) for k in ("-p", "-m", "-r"))
        if not printer:
            fail("输入错误：需要 -p 打印机名称")
        driver_row, port_row = find("drivers.tsv", driver), find("ports.tsv", port)
        if not driver_row:
            fail(f"无法添加打印机 {printer}：未安装驱动程序“{driver}”")
        if not port_row:
            fail(f"无法添加打印机 {printer}：端口“{port}”不存在")
        if find("printers.tsv", printer):
            fail(f"无法添加打印机 {printer}：打印机已存在")
        add("printers.tsv", [printer, driver_row[0], port_row[0], "", "", "", LOCAL_ATTRIBUTES, "0"])
        print(f"已添加打印机 {printer}")
        log("printer added")
    else:
        fail(f"输入错误：不支持的脚本或参数 {script}")


def window():
    log("window opened")


{"rundll32.exe": printui, "cscript.exe": cscript, "explorer.exe": window, "control.exe": window, "printmanagement.msc": window}[TOOL]()
