/*
 * STAND-IN for the board's hardware; it is not part of the product.
 *
 * The board layer (Plant) reaches the board only through native DLLs. This one shared library
 * takes their place on a PC (PXA.dll.config maps every imported DLL name to it): the GPIO
 * handshake lines, the I2C bus with the companion microcontroller (2x8 LCD and LEDs printed on the
 * console, the three buttons read from the console, two DALI lines with modeled control gear,
 * DMX) and the RTC, the watchdog and the system/update libraries.
 *
 * Settings (environment variables):
 *   BOARD_MODULES       modules the microcontroller reports: dali1, dali2, dmx (default "dali1,dmx")
 *   BOARD_DALI1_GEAR    gear on DALI line 1: "N" or "N+M" (default "4"): N gear with short
 *   BOARD_DALI2_GEAR    addresses 0..N-1, gear k in group k % 16, plus M gear without address
 *   BOARD_DALI_SENSOR   "line:address" (e.g. "1:3"): that gear is a sensor (default: none); read
 *                       before each DALI frame, so it may also be set while running
 * Both DALI lines answer whatever the modules; lamps start off (level 0).
 * Buttons, one line per press (several words on one line = pressed together):
 *   +  short plus    ++ long plus    -  short minus    -- long minus    e / esc  Esc    r / rec  Rec
 *
 * Build: gcc -shared -fPIC -O2 -o libboard.so stubs/board.c -lpthread
 */
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>

#define UC_ADR 0x22
#define RTC_ADR 0x68
#define PIN_ACK4 160 /* the microcontroller has a frame, active low */
#define PIN_ACK5 118 /* microcontroller control line, active low */
#define PIN_ACK8 35  /* control line driven by the program */

static pthread_mutex_t mx = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static double now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

/* ---------- frames offered by the microcontroller: [L][cmd lo][cmd hi][data...] ---------- */
typedef struct { unsigned char b[256]; double t; } frame_t;
typedef struct { frame_t f[32]; int h, n; } fifo_t;
static fifo_t answers, keys; /* answers to writes go out at once, button frames at their time */
static double keys_last;

static void fifo_put(fifo_t *q, unsigned short cmd, const unsigned char *d, int n, double t)
{
	if (q->n == 32) return;
	frame_t *f = &q->f[(q->h + q->n++) % 32];
	f->b[0] = (unsigned char)(2 + n); f->b[1] = cmd & 0xFF; f->b[2] = cmd >> 8;
	memcpy(f->b + 3, d, n);
	f->t = t;
}

static int offered(void) { return answers.n > 0 || (keys.n > 0 && keys.f[keys.h].t <= now_ms()); }

/* ---------- GPIO: latched flag F (a frame is offered) ---------- */
static int pin35, flagF;

int SetPinAltFn(int pin, int fn, int dir) { return 1; }

int SetPinLevel(int pin, int val)
{
	pthread_mutex_lock(&mx);
	if (pin == PIN_ACK8) pin35 = val != 0;
	pthread_mutex_unlock(&mx);
	return 1;
}

int GetPinLevel(int pin)
{
	int r = 1;
	pthread_mutex_lock(&mx);
	if (pin == PIN_ACK4) { if (!pin35) flagF = offered(); r = !flagF; }
	else if (pin == PIN_ACK5) r = !(flagF ^ pin35);
	pthread_mutex_unlock(&mx);
	return r;
}

/* ---------- DALI lines and control gear ---------- */
typedef struct {
	int sensor, init, withdrawn, powerfail;
	unsigned char sa, level, fail, poweron, fade, phm, dtr, dtr1, scene[16], bank0[38], shown;
	unsigned short groups;
	unsigned long rnd;
} gear_t;
typedef struct { gear_t g[64]; int n; unsigned long search; } line_t;
static line_t lines[2];
static unsigned char modules = 0x05;

/* identity bytes the sensor pages of Ihm.cs and Daliweb.cs compare, then a 5-character id */
static const unsigned char sensor_ident[10] = { 0x41, 0x45, 0x4c, 0x53, 0x59, 0x53, 0x43, 0x50, 0x54, 0 };

static void gear_reset(gear_t *g)
{
	g->fail = g->poweron = 254; g->fade = 0; g->groups = 0; g->rnd = 0xFFFFFF;
	memset(g->scene, 255, 16);
	if (!g->sensor) g->level = 254;
}

/* memory bank 0 of a lamp gear or of the sensor: what the sensor pages of Ihm.cs and Daliweb.cs read */
static void gear_kind(gear_t *g, int sensor)
{
	memset(g->bank0, 0, sizeof g->bank0);
	g->bank0[0] = 14; /* last accessible location */
	g->bank0[9] = 1;  /* firmware version */
	g->sensor = sensor;
	if (!sensor) return;
	g->level = 100; /* the measured value, read as actual level */
	g->bank0[0] = 37;
	memcpy(g->bank0 + 16, sensor_ident, 10);
	memcpy(g->bank0 + 26, "LUX01", 5);
	g->bank0[32] = 0x10; /* version 1.0 */
	g->bank0[33] = 4;    /* parameter count, parameters at 34..37 */
}

/* BOARD_DALI_SENSOR is read before each frame, so it can also be set while running */
static void sensor_sync(void)
{
	static char applied[32];
	const char *s = getenv("BOARD_DALI_SENSOR");
	int sl = 0, sa = -1;
	if (!s) s = "";
	if (!strncmp(s, applied, sizeof applied - 1)) return;
	snprintf(applied, sizeof applied, "%s", s);
	sscanf(s, "%d:%d", &sl, &sa);
	for (int nr = 1; nr <= 2; nr++)
		for (int i = 0; i < lines[nr - 1].n; i++) {
			gear_t *g = &lines[nr - 1].g[i];
			int want = nr == sl && g->sa == sa;
			if (want != g->sensor) gear_kind(g, want);
		}
}

static void line_setup(line_t *l, const char *s, int nr)
{
	int n = 4, m = 0;
	if (s) sscanf(s, "%d+%d", &n, &m);
	if (n < 0) n = 0;
	if (m < 0) m = 0;
	if (n > 64) n = 64;
	if (n + m > 64) m = 64 - n;
	l->n = n + m;
	for (int i = 0; i < l->n; i++) {
		gear_t *g = &l->g[i];
		memset(g, 0, sizeof *g);
		gear_reset(g);
		gear_kind(g, 0);
		g->level = 0; g->powerfail = 1; g->phm = 1;
		g->sa = i < n ? i : 0xFF;
		g->groups = i < n ? 1 << (i % 16) : 0;
		g->rnd = (0x123457UL * (i + 1) + 0x0F1E2DUL * nr) & 0xFFFFFF;
	}
}

static int gear_match(gear_t *g, unsigned char a)
{
	if (a >= 0xFE) return 1;
	if (a & 0x80) return (g->groups >> ((a >> 1) & 0x0F)) & 1;
	return g->sa == ((a >> 1) & 0x3F);
}

static void gear_arc(gear_t *g, unsigned char v)
{
	g->powerfail = 0;
	if (g->sensor || v == 255) return;
	g->level = (v == 0 || v >= g->phm) ? v : g->phm;
}

/* executes one word (address byte << 8 | opcode) on a line; returns the answer word */
static unsigned short dali_word(line_t *l, unsigned short w)
{
	unsigned char a = w >> 8, op = w & 0xFF;
	int ans = -1;
	for (int i = 0; i < l->n; i++) {
		gear_t *g = &l->g[i];
		int b = -1;
		if (a >= 0xA0 && a <= 0xFD) { /* special commands, to every gear */
			int sel = g->init && g->rnd == l->search;
			switch (a) {
			case 0xA1: g->init = 0; break;
			case 0xA3: g->dtr = op; break;
			case 0xA5:
				if (op == 0 || (op == 0xFF && g->sa == 0xFF) || ((op & 0x81) == 1 && g->sa == (op >> 1)))
					g->init = 1, g->withdrawn = 0;
				break;
			case 0xA7: if (g->init) g->rnd = ((unsigned long)rand() ^ ((unsigned long)rand() << 12)) & 0xFFFFFF; break;
			case 0xA9: if (g->init && !g->withdrawn && g->rnd <= l->search) b = 0xFF; break;
			case 0xAB: if (sel) g->withdrawn = 1; break;
			case 0xB1: l->search = (l->search & 0x00FFFF) | ((unsigned long)op << 16); break;
			case 0xB3: l->search = (l->search & 0xFF00FF) | ((unsigned long)op << 8); break;
			case 0xB5: l->search = (l->search & 0xFFFF00) | op; break;
			case 0xB7: if (sel) g->sa = op == 0xFF ? 0xFF : (op >> 1) & 0x3F; break;
			case 0xC3: g->dtr1 = op; break;
			}
		} else if (!gear_match(g, a)) {
			continue;
		} else if (!(a & 1)) { /* direct arc power */
			gear_arc(g, op);
		} else if (op == 0x00) { gear_arc(g, 0);
		} else if (op >= 0x10 && op <= 0x1F) { gear_arc(g, g->scene[op & 0x0F]);
		} else if (op == 0x20) { gear_reset(g);
		} else if (op == 0x2C) { g->fail = g->dtr;
		} else if (op == 0x2D) { g->poweron = g->dtr;
		} else if (op == 0x2E) { g->fade = g->dtr;
		} else if (op >= 0x40 && op <= 0x4F) { g->scene[op & 0x0F] = g->dtr;
		} else if (op >= 0x50 && op <= 0x5F) { g->scene[op & 0x0F] = 255;
		} else if (op >= 0x60 && op <= 0x6F) { g->groups |= 1 << (op & 0x0F);
		} else if (op >= 0x70 && op <= 0x7F) { g->groups &= ~(1 << (op & 0x0F));
		} else if (op == 0x80) { g->sa = g->dtr == 0xFF ? 0xFF : (g->dtr >> 1) & 0x3F;
		} else if (op == 0x90) { b = (g->level ? 0x04 : 0) | (g->sa == 0xFF ? 0x40 : 0) | (g->powerfail ? 0x80 : 0);
		} else if (op == 0x91) { b = 0xFF;
		} else if (op == 0x9A) { b = g->phm;
		} else if (op == 0xA0) { b = g->level;
		} else if (op == 0xA4) { b = g->fail;
		} else if (op == 0xC0) { b = g->groups & 0xFF;
		} else if (op == 0xC1) { b = g->groups >> 8;
		} else if (op == 0xC5) { if (g->dtr1 == 0 && g->dtr <= g->bank0[0]) b = g->bank0[g->dtr++]; }
		if (b >= 0) ans = ans < 0 ? b : (ans | b);
	}
	return ans < 0 ? 0 : (unsigned short)(0xFF00 | ans);
}

static void dali_frame(int nr, unsigned short cmd, const unsigned char *d, int len)
{
	line_t *l = &lines[nr - 1];
	unsigned char out[1 + 62];
	char msg[1024];
	int n = len > 0 ? d[0] : 0, p;
	sensor_sync();
	if ((cmd & 0xFF) == 0x03) { unsigned char z = 0; fifo_put(&answers, cmd, &z, 1, 0); return; }
	if ((cmd & 0xFF) != 0x01 && (cmd & 0xFF) != 0x02) return;
	if (n > 31 || len < 1 + 2 * n) return;
	out[0] = n;
	for (int i = 0; i < n; i++) {
		unsigned short r = dali_word(l, d[1 + 2 * i] | (d[2 + 2 * i] << 8));
		out[1 + 2 * i] = r & 0xFF; out[2 + 2 * i] = r >> 8;
	}
	if ((cmd & 0xFF) == 0x02) fifo_put(&answers, cmd, out, 1 + 2 * n, 0);
	p = snprintf(msg, sizeof msg, "DALI%d:", nr);
	for (int i = 0; i < l->n; i++) {
		gear_t *g = &l->g[i];
		if (g->level == g->shown || p > 1000) continue;
		g->shown = g->level;
		if (g->sa == 0xFF) p += snprintf(msg + p, sizeof msg - p, " #%d=%d", i, g->level);
		else p += snprintf(msg + p, sizeof msg - p, " A%02d=%d", g->sa, g->level);
	}
	if (p > 6) { printf("%s\n", msg); fflush(stdout); }
}

/* ---------- LCD, LEDs, DMX ---------- */
static unsigned char lcd[21], lcd_seen, dmx_tab[4][256];

static void lcd_frame(const unsigned char *d, int len)
{
	char l0[9], l1[9];
	if (len != 21 || (lcd_seen && !memcmp(lcd, d, 21))) return;
	memcpy(lcd, d, 21); lcd_seen = 1;
	for (int i = 0; i < 8; i++) {
		l0[i] = d[i] >= 32 && d[i] < 127 ? d[i] : ' ';
		l1[i] = d[9 + i] >= 32 && d[9 + i] < 127 ? d[9 + i] : ' ';
	}
	l0[8] = l1[8] = 0;
	printf("LCD |%s|%s|  LED1 %s  LED2 %s  blink %d\n", l0, l1, d[19] ? "on " : "off", d[20] ? "on " : "off", d[18]);
	fflush(stdout);
}

static void dmx_frame(unsigned short cmd, const unsigned char *d, int len)
{
	static const char *names[4] = { "default level", "channel group", "group level", "channel level" };
	int k = cmd - 0x501, from = 0, n = 0, shown = 0, more = 0;
	char msg[512];
	if (k < 0 || k > 3) return;
	if (k < 2 && len >= 2) { from = d[0]; n = len - 2 < d[1] ? len - 2 : d[1]; d += 2; }
	else if (k == 2 && len >= 12) { n = len - 12; d += 12; }
	else if (k == 3 && len >= 28) { n = len - 28; d += 28; }
	int p = snprintf(msg, sizeof msg, "DMX %s:", names[k]);
	for (int i = 0; i < n && from + i < 256; i++) {
		if (dmx_tab[k][from + i] == d[i]) continue;
		dmx_tab[k][from + i] = d[i];
		if (shown++ < 24) p += snprintf(msg + p, sizeof msg - p, " %d=%d", from + i + 1, d[i]);
		else more++;
	}
	if (more) snprintf(msg + p, sizeof msg - p, " (+%d more)", more);
	if (shown) { printf("%s\n", msg); fflush(stdout); }
}

/* ---------- RTC: registers r0 hundredths, r1..r7 BCD s, min, h, weekday, day, month, year-2000;
 * a write starts the written second, as the chip restarts its divider */
static long long rtc_offset; /* microseconds */
static unsigned char rtc_ptr;

static int bcd(int v) { return ((v / 10) << 4) | (v % 10); }
static int unbcd(int v) { return ((v >> 4) & 0x0F) * 10 + (v & 0x0F); }

/* this machine's local time, in microseconds */
static long long local_now(void)
{
	struct timeval tv;
	struct tm tm;
	gettimeofday(&tv, NULL);
	localtime_r(&tv.tv_sec, &tm);
	return timegm(&tm) * 1000000LL + tv.tv_usec;
}

static void rtc_regs(unsigned char *r)
{
	struct tm tm;
	long long us = local_now() + rtc_offset;
	time_t t = us / 1000000;
	gmtime_r(&t, &tm);
	if (tm.tm_year < 100 || tm.tm_year > 199) { rtc_offset = 0; us = local_now(); t = us / 1000000; gmtime_r(&t, &tm); }
	r[0] = bcd(us % 1000000 / 10000); r[1] = bcd(tm.tm_sec); r[2] = bcd(tm.tm_min); r[3] = bcd(tm.tm_hour);
	r[4] = tm.tm_wday; r[5] = bcd(tm.tm_mday); r[6] = bcd(tm.tm_mon + 1); r[7] = bcd(tm.tm_year - 100);
}

static void rtc_write(const unsigned char *d, int n)
{
	unsigned char r[8];
	struct tm tm = { 0 };
	if (n < 1) return;
	rtc_ptr = d[0] & 7;
	if (n == 1) return;
	rtc_regs(r);
	for (int i = 1; i < n; i++) r[rtc_ptr] = d[i], rtc_ptr = (rtc_ptr + 1) & 7;
	tm.tm_sec = unbcd(r[1] & 0x7F) % 60; tm.tm_min = unbcd(r[2] & 0x7F) % 60; tm.tm_hour = unbcd(r[3] & 0x3F) % 24;
	tm.tm_mday = unbcd(r[5] & 0x3F); tm.tm_mon = unbcd(r[6] & 0x1F) - 1; tm.tm_year = 100 + unbcd(r[7]) % 100;
	if (tm.tm_mday < 1 || tm.tm_mday > 31) tm.tm_mday = 1;
	if (tm.tm_mon < 0 || tm.tm_mon > 11) tm.tm_mon = 0;
	rtc_offset = timegm(&tm) * 1000000LL - local_now();
}

/* ---------- buttons from the console ---------- */
static void *keys_task(void *arg)
{
	static const char *words[] = { "+", "++", "-", "--", "e", "r", "esc", "rec" };
	static const unsigned char bits[] = { 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x10, 0x20 };
	char line[256], *w, *save;
	while (fgets(line, sizeof line, stdin)) {
		unsigned char k = 0, z = 0;
		int bad = 0;
		for (w = strtok_r(line, " \t\r\n", &save); w; w = strtok_r(NULL, " \t\r\n", &save)) {
			int j = 0;
			while (j < 8 && strcmp(w, words[j])) j++;
			if (j < 8) k |= bits[j]; else bad = 1;
		}
		if (bad || !k) {
			if (bad) { printf("buttons: +  ++  -  --  e (esc)  r (rec), several on one line together\n"); fflush(stdout); }
			continue;
		}
		/* a press, held 300 ms (4 s for a combination of long presses), then the release */
		int combo = ((k & 0x02) != 0) + ((k & 0x08) != 0) + ((k & 0x20) != 0) > 1;
		pthread_mutex_lock(&mx);
		double t = now_ms();
		if (t < keys_last + 300) t = keys_last + 300;
		fifo_put(&keys, 1, &k, 1, t);
		keys_last = t + (combo ? 4000 : 300);
		fifo_put(&keys, 1, &z, 1, keys_last);
		pthread_mutex_unlock(&mx);
	}
	return NULL;
}

static void setup(void)
{
	const char *s = getenv("BOARD_MODULES");
	pthread_t th;
	if (s) {
		char buf[128], *w, *save;
		snprintf(buf, sizeof buf, "%s", s);
		modules = 0;
		for (w = strtok_r(buf, ", +", &save); w; w = strtok_r(NULL, ", +", &save)) {
			if (!strcasecmp(w, "dali1")) modules |= 0x01;
			if (!strcasecmp(w, "dali2")) modules |= 0x02;
			if (!strcasecmp(w, "dmx")) modules |= 0x04;
		}
	}
	line_setup(&lines[0], getenv("BOARD_DALI1_GEAR"), 1);
	line_setup(&lines[1], getenv("BOARD_DALI2_GEAR"), 2);
	srand((unsigned)time(NULL));
	printf("board stand-in: buttons + ++ - -- e r (one per line)\n");
	fflush(stdout);
	if (!pthread_create(&th, NULL, keys_task, NULL)) pthread_detach(th);
}

/* ---------- I2C / watchdog library ---------- */
void I2CInit(void) { pthread_once(&once, setup); }

int I2CWrite(unsigned char adr, const unsigned char *buf, unsigned int n)
{
	pthread_once(&once, setup);
	pthread_mutex_lock(&mx);
	int ok = adr == UC_ADR || adr == RTC_ADR;
	if (adr == RTC_ADR) rtc_write(buf, n);
	if (adr == UC_ADR && n >= 3) {
		unsigned short cmd = buf[1] | (buf[2] << 8);
		const unsigned char *d = buf + 3;
		int len = n - 3;
		if (cmd == 1) lcd_frame(d, len);
		else if (cmd == 2) {
			unsigned char v[7] = { 'V', '1', '.', '0', '.', '0', (unsigned char)(0x80 | modules) };
			fifo_put(&answers, 2, v, 7, 0);
		}
		else if (cmd >> 8 == 2 || cmd >> 8 == 3) dali_frame(cmd >> 8 == 2 ? 1 : 2, cmd, d, len);
		else if (cmd >> 8 == 5) dmx_frame(cmd, d, len);
	}
	pthread_mutex_unlock(&mx);
	return ok;
}

int I2CReadwithAdress(unsigned char adr, unsigned char offset, unsigned char *buf, unsigned int n)
{
	unsigned char r[8];
	if (adr != RTC_ADR) return 0;
	pthread_mutex_lock(&mx);
	rtc_regs(r);
	for (unsigned int i = 0; i < n; i++) buf[i] = r[(offset + i) & 7];
	rtc_ptr = (offset + n) & 7;
	pthread_mutex_unlock(&mx);
	return 1;
}

int I2CReadUCwithLengthinfirstdata(unsigned char adr, unsigned char *buf, unsigned char *count)
{
	fifo_t *q;
	int ok = 0;
	pthread_mutex_lock(&mx);
	*count = 0;
	q = answers.n ? &answers : (keys.n && keys.f[keys.h].t <= now_ms()) ? &keys : NULL;
	if (adr == UC_ADR && q) {
		frame_t *f = &q->f[q->h];
		*count = f->b[0];
		memcpy(buf, f->b + 1, f->b[0]);
		q->h = (q->h + 1) % 32; q->n--;
		ok = 1;
	}
	flagF = 0;
	pthread_mutex_unlock(&mx);
	return ok;
}

void WdtTrigger(unsigned int timeout) { }

/* ---------- system information and update libraries ---------- */
int SysInfoLibInit(void) { return 1; }

int GetMACAddress(unsigned char *mac)
{
	DIR *dir = opendir("/sys/class/net");
	struct dirent *e;
	int ok = 0;
	while (dir && !ok && (e = readdir(dir))) {
		char path[300];
		unsigned int m[6];
		FILE *f;
		if (e->d_name[0] == '.' || !strcmp(e->d_name, "lo")) continue;
		snprintf(path, sizeof path, "/sys/class/net/%s/address", e->d_name);
		if (!(f = fopen(path, "r"))) continue;
		if (fscanf(f, "%x:%x:%x:%x:%x:%x", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) == 6 && (m[0] | m[1] | m[2] | m[3] | m[4] | m[5])) {
			for (int i = 0; i < 6; i++) mac[i] = m[i];
			ok = 1;
		}
		fclose(f);
	}
	if (dir) closedir(dir);
	return ok;
}

int UDLInit(void) { return 0; }

int UDLSaveRegistry(void) { return 0; }
