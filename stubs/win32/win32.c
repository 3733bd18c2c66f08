/* Stand-in for the Windows DLL entry points EvraBex imports (user32, kernel32, psapi, ntdll, advapi32, dwmapi), so the
   program runs under Mono on Linux. src/EvraBex.csproj builds it with gcc and copies it beside the exe as lib<dll>.dll.so,
   which Mono probes first. Linux does the work where it can: memory figures from /proc/meminfo, processes from
   /proc/<pid>, the standby purge as sync + /proc/sys/vm/drop_caches. RegisterWindowMessage hashes the name into
   0xC000-0xFFFF, the same id in every process. The ETW calls of NetWatch.cs feed its callback the IPv4 events of
   Microsoft-Windows-Kernel-Network (12 TCP connect, 42 UDP send) in the x64 EVENT_RECORD layout, from the file named by
   EVRABEX_ETW_CONNECTIONS: lines "<pid-or-process-name> <ipv4> <port> [tcp|udp]", re-read every 500 ms, new lines only.
   Everything else answers as Windows does when the call has nothing to do. Win32 errors go to errno (GetLastError). */
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <errno.h>
#include <unistd.h>
#include <dirent.h>
#include <time.h>
#include <arpa/inet.h>
#include <dlfcn.h>

typedef uint16_t wc;
typedef intptr_t H;
#define HB ((H)1 << 40) /* pseudo-handles: HB | pid << 2 */

static int hpid(H h) { return (h & HB) ? (int)((h & (HB - 1)) >> 2) : 0; }
static int wup(int c) { return c >= 'a' && c <= 'z' ? c - 32 : c; }
static int weq(const wc *a, const wc *b) { while (*a && wup(*a) == wup(*b)) a++, b++; return wup(*a) == wup(*b); }
static int weqa(const wc *a, const char *b) { while (*a && wup(*a) == wup(*b)) a++, b++; return !*a && !*b; }

/* ---- user32 / dwmapi ---- */
int SetProcessDPIAware(void) { return 1; }
int PostMessage(H w, int m, H a, H b) { return 1; }
/* WM_NCLBUTTONDOWN with HTCAPTION (0xA1, 2): the caption drag Windows runs inside SendMessage. Under Mono the hwnd is an
   X window; its top-level window follows the pointer until the left button is up (libX11, opened at run time). */
H SendMessage(H w, int m, H a, H b)
{
	void *x = m == 0xA1 && a == 2 ? dlopen("libX11.so.6", RTLD_NOW) : 0;
	if (!x) return 0;
	void *(*open)(const char *) = dlsym(x, "XOpenDisplay");
	unsigned long (*root)(void *) = dlsym(x, "XDefaultRootWindow");
	int (*tree)(void *, unsigned long, unsigned long *, unsigned long *, unsigned long **, unsigned *) = dlsym(x, "XQueryTree");
	int (*ptr)(void *, unsigned long, unsigned long *, unsigned long *, int *, int *, int *, int *, unsigned *) = dlsym(x, "XQueryPointer");
	int (*geo)(void *, unsigned long, unsigned long *, int *, int *, unsigned *, unsigned *, unsigned *, unsigned *) = dlsym(x, "XGetGeometry");
	int (*move)(void *, unsigned long, int, int) = dlsym(x, "XMoveWindow"), (*flush)(void *) = dlsym(x, "XFlush"), (*close)(void *) = dlsym(x, "XCloseDisplay");
	int (*xfree)(void *) = dlsym(x, "XFree");
	void *d = open(NULL);
	if (!d) return 0;
	unsigned long r = root(d), top = (unsigned long)w, up, rr, c, *kids; unsigned n, u, mask; int px, py, wx, wy, x0, y0, ix, iy;
	for (;;) { kids = 0; if (!tree(d, top, &rr, &up, &kids, &n)) break; if (kids) xfree(kids); if (!up || up == r) break; top = up; }
	geo(d, top, &rr, &x0, &y0, &u, &u, &u, &u);
	ptr(d, r, &rr, &c, &px, &py, &ix, &iy, &mask);
	while (ptr(d, r, &rr, &c, &wx, &wy, &ix, &iy, &mask) && (mask & 0x100)) { move(d, top, x0 + wx - px, y0 + wy - py); flush(d); usleep(10000); }
	close(d);
	return 0;
}
int ReleaseCapture(void) { return 1; }
int ChangeWindowMessageFilterEx(H w, int m, int act, void *i) { return 1; }
int PrivateExtractIconsW(const wc *f, int i, int cx, int cy, H *ic, int *ids, int n, int fl) { return 0; }
int DestroyIcon(H h) { if (!h) errno = 1402; return h != 0; }
int DwmSetWindowAttribute(H w, int attr, void *v, int n) { return 0; }
int RegisterWindowMessageW(const wc *s)
{
	if (!s || !*s) { errno = 87; return 0; }
	uint32_t h = 2166136261u;
	while (*s) h = (h ^ wup(*s++)) * 16777619u;
	return 0xC000 + h % 0x4000;
}

/* ---- kernel32 / psapi / ntdll ---- */
int GlobalMemoryStatusEx(uint32_t *m)
{
	unsigned long long v, t = 0, a = 0, st = 0, sf = 0, vm = 0;
	char k[64];
	FILE *f;
	if (!m || m[0] != 64 || !(f = fopen("/proc/meminfo", "r"))) { errno = 87; return 0; }
	while (fscanf(f, "%63s %llu%*[^\n]", k, &v) == 2)
		if (!strcmp(k, "MemTotal:")) t = v << 10; else if (!strcmp(k, "MemAvailable:")) a = v << 10;
		else if (!strcmp(k, "SwapTotal:")) st = v << 10; else if (!strcmp(k, "SwapFree:")) sf = v << 10;
	fclose(f);
	if ((f = fopen("/proc/self/statm", "r"))) { if (fscanf(f, "%llu", &vm) != 1) vm = 0; fclose(f); }
	uint64_t *q = (uint64_t *)(m + 2), tv = 0x7FFFFFFE0000ULL;
	vm *= sysconf(_SC_PAGESIZE);
	m[1] = t ? (uint32_t)(((t - a) * 100 + t / 2) / t) : 0;
	q[0] = t; q[1] = a; q[2] = t + st; q[3] = a + sf; q[4] = tv; q[5] = vm < tv ? tv - vm : 0; q[6] = 0;
	return 1;
}

H OpenProcess(uint32_t acc, int inh, int pid)
{
	char p[32];
	sprintf(p, "/proc/%d", pid);
	if (pid <= 0 || access(p, F_OK)) { errno = 87; return 0; }
	return HB | (H)pid << 2;
}

int CloseHandle(H h) { if (!h) errno = 6; return h != 0; }
int EmptyWorkingSet(H h) { if (!hpid(h)) errno = 6; return hpid(h) != 0; }

/* UTF-8 to UTF-16 with NUL into o[cap]; chars written or -1 when it doesn't fit */
static int u16(const char *s, wc *o, int cap)
{
	const unsigned char *u = (const unsigned char *)s;
	int n = 0;
	while (*u) {
		uint32_t c = *u++;
		int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (k) c &= 0x3F >> k;
		while (k-- > 0 && (*u & 0xC0) == 0x80) c = c << 6 | (*u++ & 0x3F);
		if (c > 0xFFFF) {
			if (n + 2 >= cap) return -1;
			c -= 0x10000; o[n++] = 0xD800 | c >> 10; o[n++] = 0xDC00 | (c & 0x3FF);
		} else {
			if (n + 1 >= cap) return -1;
			o[n++] = c;
		}
	}
	if (cap > 0) o[n] = 0;
	return cap > 0 ? n : -1;
}

int QueryFullProcessImageNameW(H h, int fl, wc *b, int *sz)
{
	char p[32], t[4096];
	ssize_t n;
	if (!hpid(h)) { errno = 6; return 0; }
	sprintf(p, "/proc/%d/exe", hpid(h));
	if ((n = readlink(p, t, sizeof t - 1)) < 0) { errno = 5; return 0; }
	t[n] = 0;
	if ((n = u16(t, b, *sz)) < 0) { errno = 122; return 0; }
	*sz = n;
	return 1;
}

int NtSetSystemInformation(int cls, int *i, int len)
{
	if (cls != 80) return (int)0xC0000003;            /* STATUS_INVALID_INFO_CLASS */
	if (len != 4) return (int)0xC0000004;             /* STATUS_INFO_LENGTH_MISMATCH */
	if (*i == 3) { sync(); return 0; }               /* MemoryFlushModifiedList */
	if (*i != 4) return (int)0xC000000D;              /* STATUS_INVALID_PARAMETER */
	FILE *f = fopen("/proc/sys/vm/drop_caches", "w"); /* MemoryPurgeStandbyList */
	int ok = f && fputs("1", f) >= 0;
	if (f && fclose(f)) ok = 0;
	return ok ? 0 : (int)0xC0000061;                  /* STATUS_PRIVILEGE_NOT_HELD */
}

/* ---- advapi32: tokens ---- */
int OpenProcessToken(H p, uint32_t acc, H *t) { *t = HB | 1; return 1; }
int AdjustTokenPrivileges(H t, int all, void *np, int len, void *prev, int *rl) { errno = 0; return t != 0; }
int LookupPrivilegeValueW(const wc *sys, const wc *name, int64_t *luid)
{
	static const char *P = "CreateToken AssignPrimaryToken LockMemory IncreaseQuota MachineAccount Tcb Security "
		"TakeOwnership LoadDriver SystemProfile Systemtime ProfileSingleProcess IncreaseBasePriority CreatePagefile "
		"CreatePermanent Backup Restore Shutdown Debug Audit SystemEnvironment ChangeNotify RemoteShutdown Undock "
		"SyncAgent EnableDelegation ManageVolume Impersonate CreateGlobal TrustedCredManAccess Relabel "
		"IncreaseWorkingSet TimeZone CreateSymbolicLink DelegateSessionUserImpersonate ";
	char b[64];
	int l = 2;
	for (const char *s = P, *e; (e = strchr(s, ' ')); s = e + 1, l++) {
		snprintf(b, sizeof b, "Se%.*sPrivilege", (int)(e - s), s);
		if (name && weqa(name, b)) { *luid = l; return 1; }
	}
	errno = 1313; /* ERROR_NO_SUCH_PRIVILEGE */
	return 0;
}

/* ---- advapi32: ETW, one real-time session and one consumer ---- */
static const unsigned char KNET[16] = { 0x49, 0x2A, 0xD4, 0x7D, 0x29, 0x53, 0x32, 0x48,
	0x8D, 0xFD, 0x43, 0xD9, 0x79, 0x15, 0x3A, 0x88 }; /* {7DD42A49-5329-4832-8DFD-43D979153A88} */
static wc sname[64];
static volatile uint64_t sess, cons, busy, csess, gen;
static uint64_t kany;
static int enab;
static void (*cb)(void *);

int StartTraceW(uint64_t *h, const wc *name, void *props)
{
	int n = 0;
	if (!h || !name || !props) return 87;
	if (sess) return weq(sname, name) ? 183 : 1450; /* ERROR_ALREADY_EXISTS / ERROR_NO_SYSTEM_RESOURCES */
	while (name[n] && n < 63) sname[n] = name[n], n++;
	sname[n] = 0; enab = 0;
	*h = sess = ++gen;
	return 0;
}

int ControlTraceW(uint64_t h, const wc *name, void *props, int code)
{
	if (!sess || (h ? h != sess : !name || !weq(sname, name))) return 4201; /* ERROR_WMI_INSTANCE_NOT_FOUND */
	if (code == 1) sess = 0;                                                /* EVENT_TRACE_CONTROL_STOP */
	return 0;
}

int EnableTraceEx2(uint64_t h, const unsigned char *g, int ctl, unsigned char lvl, uint64_t any, uint64_t all, int to, void *p)
{
	if (!h || h != sess || !g) return 87;
	if (!memcmp(g, KNET, 16)) enab = ctl == 1 && lvl >= 4, kany = any;
	return 0;
}

uint64_t OpenTraceW(unsigned char *lf)
{
	wc *name = *(wc **)(lf + 8);
	if (!sess || !(*(uint32_t *)(lf + 28) & 0x100) || !name || !weq(sname, name)) { errno = 4201; return ~0ULL; }
	cb = *(void (**)(void *))(lf + 424);
	csess = sess;
	return cons = ++gen;
}

int CloseTrace(uint64_t h)
{
	if (!h || h != cons) return 6;
	cons = 0;
	return busy == h ? 7007 : 0; /* ERROR_CTX_CLOSE_PENDING: ProcessTrace returns soon */
}

static void emit(int pid, const void *ip, int port, int udp)
{
	unsigned char r[112] = { 0 }, d[20] = { 0 };
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	memcpy(d, &pid, 4); memcpy(d + 8, ip, 4); d[16] = port >> 8; d[17] = port;
	*(uint16_t *)r = 80; *(uint16_t *)(r + 4) = 0x20; /* EVENT_HEADER_FLAG_64_BIT_HEADER */
	*(uint32_t *)(r + 12) = pid;
	*(int64_t *)(r + 16) = ts.tv_sec * 10000000LL + ts.tv_nsec / 100;
	memcpy(r + 24, KNET, 16);
	*(uint16_t *)(r + 40) = udp ? 42 : 12; r[44] = 4; *(uint64_t *)(r + 48) = 0x10;
	*(uint16_t *)(r + 86) = 20; *(void **)(r + 96) = d;
	cb(r);
}

static void line(char *l)
{
	char who[256], ip[64], pr[8] = "tcp", c[32], *e;
	unsigned port;
	unsigned char a[4];
	if (sscanf(l, "%255s %63s %u %7s", who, ip, &port, pr) < 3 || inet_pton(AF_INET, ip, a) != 1 || port > 65535) return;
	int udp = !strcasecmp(pr, "udp"), pid = strtol(who, &e, 10);
	if (!*e) { if (pid > 0) emit(pid, a, port, udp); return; }
	DIR *dir = opendir("/proc");
	struct dirent *de;
	while (dir && (de = readdir(dir))) {
		pid = strtol(de->d_name, &e, 10);
		if (*e || pid <= 0) continue;
		snprintf(c, sizeof c, "/proc/%d/comm", pid);
		FILE *f = fopen(c, "r");
		if (!f) continue;
		if (fgets(c, sizeof c, f) && (c[strcspn(c, "\n")] = 0, !strncmp(c, who, 15)) && strlen(c) == (strlen(who) < 15 ? strlen(who) : 15))
			emit(pid, a, port, udp);
		fclose(f);
	}
	if (dir) closedir(dir);
}

int ProcessTrace(uint64_t *hs, int n, void *start, void *end)
{
	uint64_t me = n == 1 && hs ? hs[0] : 0, s = csess;
	int seen = 0;
	if (!me || me != cons) return 6;
	busy = me;
	while (cons == me && sess == s) {
		const char *fn = getenv("EVRABEX_ETW_CONNECTIONS");
		FILE *f = enab && (!kany || kany & 0x10) && fn ? fopen(fn, "r") : 0;
		if (f) {
			char l[512];
			int i = 0;
			while (fgets(l, sizeof l, f) && cons == me) if (i++ >= seen) line(l);
			fclose(f);
			seen = i < seen ? 0 : i; /* a shorter file was rewritten: deliver it all next time */
		}
		for (int k = 0; k < 10 && cons == me && sess == s; k++) nanosleep(&(struct timespec){ 0, 50000000 }, 0);
	}
	busy = 0;
	return 0;
}
