/* Stand-in for Windows' winspool.drv: the spooler functions PrinterApi imports, working on the
   stand-in machine's printers.tsv, jobs.tsv, drivers.tsv, ports.tsv and default.txt in $PTB_HOST. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;

typedef struct { WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode; WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters; void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM; } PRINTER_INFO_2W;
typedef struct { uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;
typedef struct { DWORD JobId; WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pNotifyName, *pDatatype,
    *pPrintProcessor, *pParameters, *pDriverName; void *pDevMode; WCHAR *pStatus; void *pSecurityDescriptor;
    DWORD Status, Priority, Position, StartTime, UntilTime, TotalPages, Size; SYSTEMTIME Submitted;
    DWORD Time, PagesPrinted; } JOB_INFO_2W;
typedef struct { DWORD cVersion; WCHAR *pName, *pEnvironment, *pDriverPath, *pDataFile, *pConfigFile; } DRIVER_INFO_2W;
typedef struct { WCHAR *pPortName, *pMonitorName, *pDescription; DWORD fPortType, Reserved; } PORT_INFO_2W;

enum { NCOL = 8, MAXROWS = 512 };
enum { ERR_FILE_NOT_FOUND = 2, ERR_INVALID_PARAMETER = 87, ERR_INSUFFICIENT_BUFFER = 122, ERR_INVALID_LEVEL = 124,
       ERR_RPC_UNAVAILABLE = 1722, ERR_INVALID_PRINTER_NAME = 1801 };
enum { ATTR_NETWORK = 0x10, PRINTER_CONTROL_PURGE = 3, JOB_CONTROL_CANCEL = 3, JOB_CONTROL_DELETE = 5 };

typedef struct { int n; char *c[MAXROWS][NCOL]; char *text; } Table;
typedef struct { char name[1024]; } Handle;

static const char *path(const char *name)
{
    static char buf[4096];
    const char *host = getenv("PTB_HOST");
    snprintf(buf, sizeof buf, "%s/%s", host && *host ? host : ".", name);
    return buf;
}

static void load(Table *t, const char *name)
{
    static char empty[] = "";
    t->n = 0;
    t->text = NULL;
    FILE *f = fopen(path(name), "rb");
    if (!f) return;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    t->text = malloc(size + 1);
    t->text[fread(t->text, 1, size, f)] = 0;
    fclose(f);
    for (char *line = t->text, *next; line && *line && t->n < MAXROWS; line = next) {
        next = strchr(line, '\n');
        if (next) *next++ = 0;
        line[strcspn(line, "\r")] = 0;
        if (!*line) continue;
        for (int i = 0; i < NCOL; i++) {
            t->c[t->n][i] = line ? line : empty;
            if (line && (line = strchr(line, '\t'))) *line++ = 0;
        }
        t->n++;
    }
}

/* Rows whose first cell was set to NULL are dropped. */
static void save(Table *t, const char *name)
{
    FILE *f = fopen(path(name), "wb");
    if (!f) return;
    for (int r = 0; r < t->n; r++) {
        if (!t->c[r][0]) continue;
        int last = NCOL - 1;
        while (last > 0 && !*t->c[r][last]) last--;
        for (int i = 0; i <= last; i++) fprintf(f, i ? "\t%s" : "%s", t->c[r][i]);
        fputc('\n', f);
    }
    fclose(f);
}

static int spooler_running(void)
{
    Table t;
    int running = 0;
    load(&t, "services.tsv");
    for (int r = 0; r < t.n; r++)
        if (!strcasecmp(t.c[r][0], "Spooler")) running = atoi(t.c[r][1]) == 4;
    free(t.text);
    return running;
}

static BOOL fail(int code)
{
    errno = code;
    return 0;
}

/* UTF-8 <-> UTF-16, the strings of the W functions. */
static size_t wlen(const char *s)
{
    size_t n = 1;
    for (const unsigned char *p = (const unsigned char *)s; p && *p; p++)
        if ((*p & 0xC0) != 0x80) n += (*p >= 0xF0) ? 2 : 1;
    return n;
}

static WCHAR *wput(WCHAR **dst, const char *s)
{
    WCHAR *start = *dst, *w = *dst;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *w++ = 0xD800 | (c >> 10); *w++ = 0xDC00 | (c & 0x3FF); }
        else *w++ = c;
    }
    *w++ = 0;
    *dst = w;
    return start;
}

static char *utf8(const WCHAR *w)
{
    size_t n = 0;
    while (w && w[n]) n++;
    char *s = malloc(n * 4 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

/* The size protocol: too small a buffer reports the bytes needed and fails with 122. */
static BOOL fits(DWORD need, DWORD cb, void *buf, DWORD *pcbNeeded, DWORD *pcReturned)
{
    *pcbNeeded = need;
    if (pcReturned) *pcReturned = 0;
    return need <= cb && (buf || !need) ? 1 : fail(ERR_INSUFFICIENT_BUFFER);
}

static int find(Table *t, const char *name)
{
    for (int r = 0; r < t->n; r++)
        if (!strcasecmp(t->c[r][0], name)) return r;
    return -1;
}

static char *spool_file(int id)
{
    static char name[64];
    snprintf(name, sizeof name, "spool/PRINTERS/%05d.SPL", id);
    return name;
}

static int job_listed(char **row, const char *printer)
{
    return !strcasecmp(row[0], printer) && access(path(spool_file(atoi(row[1]))), F_OK) == 0;
}

/* Removes a printer's jobs (every one when id is 0) with their spool files; returns how many. */
static int remove_jobs(const char *printer, int id)
{
    Table t;
    int removed = 0;
    load(&t, "jobs.tsv");
    for (int r = 0; r < t.n; r++)
        if (!strcasecmp(t.c[r][0], printer) && (!id || atoi(t.c[r][1]) == id)) {
            removed += job_listed(t.c[r], printer);
            unlink(path(spool_file(atoi(t.c[r][1]))));
            t.c[r][0] = NULL;
        }
    save(&t, "jobs.tsv");
    free(t.text);
    return removed;
}

static DWORD printer_size(char **row)
{
    DWORD n = 0;
    for (int i = 0; i < 6; i++) n += wlen(row[i]);
    if (atoi(row[6]) & ATTR_NETWORK) n += wlen(row[0]);
    return sizeof(PRINTER_INFO_2W) + n * sizeof(WCHAR);
}

static void printer_fill(PRINTER_INFO_2W *p, WCHAR **s, char **row, Table *jobs)
{
    memset(p, 0, sizeof *p);
    p->pPrinterName = wput(s, row[0]);
    p->pDriverName = wput(s, row[1]);
    p->pPortName = wput(s, row[2]);
    p->pShareName = wput(s, row[3]);
    p->pComment = wput(s, row[4]);
    p->pLocation = wput(s, row[5]);
    p->Attributes = strtoul(row[6], NULL, 10);
    p->Status = strtoul(row[7], NULL, 10);
    p->Priority = 1;
    if (p->Attributes & ATTR_NETWORK && strlen(row[0]) > 2) {
        /* A connection's server is the \\host part of its name. */
        p->pServerName = wput(s, row[0]);
        char *slash = strchr(row[0] + 2, '\\');
        if (slash) p->pServerName[slash - row[0]] = 0;
    }
    for (int r = 0; r < jobs->n; r++) p->cJobs += job_listed(jobs->c[r], row[0]);
}

BOOL EnumPrintersW(DWORD Flags, WCHAR *Name, DWORD Level, uint8_t *pPrinterEnum, DWORD cbBuf, DWORD *pcbNeeded, DWORD *pcReturned)
{
    (void)Name;
    if (!spooler_running()) return fail(ERR_RPC_UNAVAILABLE);
    if (Level != 2) return fail(ERR_INVALID_LEVEL);
    Table t, jobs;
    load(&t, "printers.tsv");
    load(&jobs, "jobs.tsv");
    int pick[MAXROWS], count = 0;
    DWORD need = 0;
    for (int r = 0; r < t.n; r++) {
        int network = atoi(t.c[r][6]) & ATTR_NETWORK;
        if ((Flags & 2 && !network) || (Flags & 4 && network)) {
            pick[count++] = r;
            need += printer_size(t.c[r]);
        }
    }
    BOOL ok = fits(need, cbBuf, pPrinterEnum, pcbNeeded, pcReturned);
    if (ok) {
        WCHAR *s = (WCHAR *)(pPrinterEnum + count * sizeof(PRINTER_INFO_2W));
        for (int i = 0; i < count; i++) printer_fill((PRINTER_INFO_2W *)pPrinterEnum + i, &s, t.c[pick[i]], &jobs);
        *pcReturned = count;
    }
    free(t.text);
    free(jobs.text);
    return ok;
}

BOOL OpenPrinterW(WCHAR *pPrinterName, void **phPrinter, void *pDefault)
{
    (void)pDefault;
    if (!spooler_running()) return fail(ERR_RPC_UNAVAILABLE);
    Table t;
    load(&t, "printers.tsv");
    char *name = utf8(pPrinterName);
    int r = find(&t, name);
    if (r >= 0) {
        Handle *h = calloc(1, sizeof *h);
        snprintf(h->name, sizeof h->name, "%s", t.c[r][0]);
        *phPrinter = h;
    }
    free(name);
    free(t.text);
    return r >= 0 ? 1 : fail(ERR_INVALID_PRINTER_NAME);
}

BOOL ClosePrinter(void *hPrinter)
{
    free(hPrinter);
    return 1;
}

BOOL GetPrinterW(Handle *h, DWORD Level, uint8_t *pPrinter, DWORD cbBuf, DWORD *pcbNeeded)
{
    if (!spooler_running()) return fail(ERR_RPC_UNAVAILABLE);
    if (Level != 2) return fail(ERR_INVALID_LEVEL);
    Table t, jobs;
    load(&t, "printers.tsv");
    load(&jobs, "jobs.tsv");
    int r = find(&t, h->name);
    BOOL ok = r < 0 ? fail(ERR_INVALID_PRINTER_NAME) : fits(printer_size(t.c[r]), cbBuf, pPrinter, pcbNeeded, NULL);
    if (ok) {
        WCHAR *s = (WCHAR *)(pPrinter + sizeof(PRINTER_INFO_2W));
        printer_fill((PRINTER_INFO_2W *)pPrinter, &s, t.c[r], &jobs);
    }
    free(t.text);
    free(jobs.text);
    return ok;
}

/* Level 0 takes PRINTER_CONTROL_PURGE; level 2 stores the printer's attributes. */
BOOL SetPrinterW(Handle *h, DWORD Level, PRINTER_INFO_2W *pPrinter, DWORD Command)
{
    if (!spooler_running()) return fail(ERR_RPC_UNAVAILABLE);
    if (Level == 0 && Command == PRINTER_CONTROL_PURGE) {
        remove_jobs(h->name, 0);
        return 1;
    }
    if (Level != 2 || !pPrinter) return fail(Level == 0 || Level == 2 ? ERR_INVALID_PARAMETER : ERR_INVALID_LEVEL);
    Table t;
    char attributes[16];
    load(&t, "printers.tsv");
    int r = find(&t, h->name);
    if (r >= 0) {
        snprintf(attributes, sizeof attributes, "%u", pPrinter->Attributes);
        t.c[r][6] = attributes;
        save(&t, "printers.tsv");
    }
    free(t.text);
    return r >= 0 ? 1 : fail(ERR_INVALID_PRINTER_NAME);
}

BOOL EnumJobsW(Handle *h, DWORD FirstJob, DWORD NoJobs, DWORD Level, uint8_t *pJob, DWORD cbBuf, DWORD *pcbNeeded, DWORD *pcReturned)
{
    if (!spooler_running()) return fail(ERR_RPC_UNAVAILABLE);
    if (Level != 2) return fail(ERR_INVALID_LEVEL);
    Table t;
    load(&t, "jobs.tsv");
    int pick[MAXROWS], count = 0;
    DWORD position = 0;
    DWORD need = 0;
    for (int r = 0; r < t.n; r++) {
        if (!job_listed(t.c[r], h->name) || position++ < FirstJob || (DWORD)count >= NoJobs) continue;
        pick[count++] = r;
        need += sizeof(JOB_INFO_2W) + (wlen(t.c[r][0]) + wlen(t.c[r][2]) + wlen(t.c[r][3])) * sizeof(WCHAR);
    }
    BOOL ok = fits(need, cbBuf, pJob, pcbNeeded, pcReturned);
    if (ok) {
        WCHAR *s = (WCHAR *)(pJob + count * sizeof(JOB_INFO_2W));
        for (int i = 0; i < count; i++) {
            char **row = t.c[pick[i]];
            JOB_INFO_2W *j = (JOB_INFO_2W *)pJob + i;
            memset(j, 0, sizeof *j);
            j->JobId = atoi(row[1]);
            j->pPrinterName = wput(&s, row[0]);
            j->pDocument = wput(&s, row[2]);
            j->pUserName = wput(&s, row[3]);
            j->Status = strtoul(row[4], NULL, 10);
            j->TotalPages = atoi(row[5]);
            j->Size = atoi(row[6]);
            j->Priority = 1;
            j->Position = FirstJob + i + 1;
            /* Submitted is local time in the file and UTC in the structure, as the spooler reports it. */
            struct tm tm = { 0 };
            if (sscanf(row[7], "%d-%d-%dT%d:%d:%d", &tm.tm_year, &tm.tm_mon, &tm.tm_mday, &tm.tm_hour, &tm.tm_min, &tm.tm_sec) == 6) {
                tm.tm_year -= 1900;
                tm.tm_mon -= 1;
                tm.tm_isdst = -1;
                time_t when = mktime(&tm);
                gmtime_r(&when, &tm);
                j->Submitted = (SYSTEMTIME){ tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_wday, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, 0 };
            }
        }
        *pcReturned = count;
    }
    free(t.text);
    return ok;
}

BOOL SetJobW(Handle *h, DWORD JobId, DWORD Level, void *pJob, DWORD Command)
{
    (void)Level;
    (void)pJob;
    if (!spooler_running()) return fail(ERR_RPC_UNAVAILABLE);
    if (Command != JOB_CONTROL_DELETE && Command != JOB_CONTROL_CANCEL) return fail(ERR_INVALID_PARAMETER);
    return remove_jobs(h->name, JobId) ? 1 : fail(ERR_INVALID_PARAMETER);
}

/* Removes a printer row with its jobs; the default is cleared when it was this printer. */
static BOOL remove_printer(const char *name, int network)
{
    Table t;
    load(&t, "printers.tsv");
    int r = find(&t, name);
    BOOL ok = r >= 0 && !(atoi(t.c[r][6]) & ATTR_NETWORK) == !network;
    if (ok) {
        remove_jobs(t.c[r][0], 0);
        Table d;
        load(&d, "default.txt");
        FILE *f = d.n && !strcasecmp(d.c[0][0], t.c[r][0]) ? fopen(path("default.txt"), "wb") : NULL;
        if (f) fclose(f);
        free(d.text);
        t.c[r][0] = NULL;
        save(&t, "printers.tsv");
    }
    free(t.text);
    return ok ? 1 : fail(ERR_INVALID_PRINTER_NAME);
}

BOOL DeletePrinter(Handle *h)
{
    if (!spooler_running()) return fail(ERR_RPC_UNAVAILABLE);
    return remove_printer(h->name, 0);
}

BOOL DeletePrinterConnectionW(WCHAR *pName)
{
    if (!spooler_running()) return fail(ERR_RPC_UNAVAILABLE);
    char *name = utf8(pName);
    BOOL ok = remove_printer(name, 1);
    free(name);
    return ok;
}

BOOL EnumPrinterDriversW(WCHAR *pName, WCHAR *pEnvironment, DWORD Level, uint8_t *pDriverInfo, DWORD cbBuf, DWORD *pcbNeeded, DWORD *pcReturned)
{
    (void)pName;
    if (!spooler_running()) return fail(ERR_RPC_UNAVAILABLE);
    if (Level != 2) return fail(ERR_INVALID_LEVEL);
    /* No environment means this machine's, "all" means every one. */
    char *env = pEnvironment ? utf8(pEnvironment) : strdup("Windows x64");
    Table t;
    load(&t, "drivers.tsv");
    int pick[MAXROWS], count = 0;
    DWORD need = 0;
    for (int r = 0; r < t.n; r++) {
        if (strcasecmp(env, "all") && strcasecmp(env, t.c[r][1])) continue;
        pick[count++] = r;
        need += sizeof(DRIVER_INFO_2W) + (wlen(t.c[r][0]) + wlen(t.c[r][1]) + wlen(t.c[r][2])) * sizeof(WCHAR);
    }
    BOOL ok = fits(need, cbBuf, pDriverInfo, pcbNeeded, pcReturned);
    if (ok) {
        WCHAR *s = (WCHAR *)(pDriverInfo + count * sizeof(DRIVER_INFO_2W));
        for (int i = 0; i < count; i++) {
            char **row = t.c[pick[i]];
            DRIVER_INFO_2W *d = (DRIVER_INFO_2W *)pDriverInfo + i;
            memset(d, 0, sizeof *d);
            d->pName = wput(&s, row[0]);
            d->pEnvironment = wput(&s, row[1]);
            d->pDriverPath = wput(&s, row[2]);
            d->cVersion = atoi(row[3]);
        }
        *pcReturned = count;
    }
    free(t.text);
    free(env);
    return ok;
}

BOOL EnumPortsW(WCHAR *pName, DWORD Level, uint8_t *pPort, DWORD cbBuf, DWORD *pcbNeeded, DWORD *pcReturned)
{
    (void)pName;
    if (!spooler_running()) return fail(ERR_RPC_UNAVAILABLE);
    if (Level != 2) return fail(ERR_INVALID_LEVEL);
    Table t;
    load(&t, "ports.tsv");
    DWORD need = 0;
    for (int r = 0; r < t.n; r++)
        need += sizeof(PORT_INFO_2W) + (wlen(t.c[r][0]) + wlen(t.c[r][1]) + wlen(t.c[r][2])) * sizeof(WCHAR);
    BOOL ok = fits(need, cbBuf, pPort, pcbNeeded, pcReturned);
    if (ok) {
        WCHAR *s = (WCHAR *)(pPort + t.n * sizeof(PORT_INFO_2W));
        for (int r = 0; r < t.n; r++) {
            PORT_INFO_2W *p = (PORT_INFO_2W *)pPort + r;
            memset(p, 0, sizeof *p);
            p->pPortName = wput(&s, t.c[r][0]);
            p->pMonitorName = wput(&s, t.c[r][1]);
            p->pDescription = wput(&s, t.c[r][2]);
            p->fPortType = 1;
        }
        *pcReturned = t.n;
    }
    free(t.text);
    return ok;
}

/* pcchBuffer counts characters with the terminating zero. */
BOOL GetDefaultPrinterW(WCHAR *pszBuffer, DWORD *pcchBuffer)
{
    if (!spooler_running()) return fail(ERR_RPC_UNAVAILABLE);
    Table t;
    load(&t, "default.txt");
    BOOL ok = t.n && *t.c[0][0];
    if (!ok) fail(ERR_FILE_NOT_FOUND);
    else if (!pszBuffer || *pcchBuffer < wlen(t.c[0][0])) ok = fail(ERR_INSUFFICIENT_BUFFER);
    else wput(&pszBuffer, t.c[0][0]);
    if (t.n && *t.c[0][0]) *pcchBuffer = wlen(t.c[0][0]);
    free(t.text);
    return ok;
}

BOOL SetDefaultPrinterW(WCHAR *pszPrinter)
{
    if (!spooler_running()) return fail(ERR_RPC_UNAVAILABLE);
    Table t;
    load(&t, "printers.tsv");
    char *name = utf8(pszPrinter);
    int r = find(&t, name);
    FILE *f = r >= 0 ? fopen(path("default.txt"), "wb") : NULL;
    if (f) {
        fprintf(f, "%s\n", t.c[r][0]);
        fclose(f);
    }
    free(name);
    free(t.text);
    return f ? 1 : fail(ERR_INVALID_PRINTER_NAME);
}
