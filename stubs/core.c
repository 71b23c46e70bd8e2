/* core.c: stand-in for the core half of OBS Studio 30's libobs (obs.dll), for FFmpeg's
 * avutil-58.dll (av_log_set_level) and for the Windows calls of user32.dll, kernel32.dll and
 * ole32.dll that BrinoZo makes. It renders, captures and plays nothing: it keeps the state that
 * BrinoZo's calls set, answers from it and from the stand-in machine file (machine.txt, see that
 * file for its format), and raises the callbacks and signals that BrinoZo waits for.
 * The encoder, service and output families are in outputs.c; standin.h is the shared interface.
 *
 * Threads: a frame clock (started by obs_reset_video, at fps_num/fps_den) runs tick callbacks,
 * preview draw callbacks and the window capture "hooked" checks; a meter thread calls volmeter
 * callbacks every 50 ms. One mutex (L) guards all state; no callback into the caller is ever
 * made while it is held. Removing a callback waits until calls of it running on other threads
 * have returned, so the caller may free it afterwards. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include "standin.h"

static pthread_mutex_t L = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t slot_idle = PTHREAD_COND_INITIALIZER; /* a callback call has ended */
static pthread_cond_t wake;                                /* threads: stop or video change */
static pthread_once_t wake_once = PTHREAD_ONCE_INIT;

static void wake_init(void)
{
	pthread_condattr_t attr;
	pthread_condattr_init(&attr);
	pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
	pthread_cond_init(&wake, &attr);
	pthread_condattr_destroy(&attr);
}

static int64_t now_ns(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
}

/* Waits on `wake` (L held) until the monotonic time `until`. */
static void wait_until(int64_t until)
{
	struct timespec ts = {until / 1000000000LL, until % 1000000000LL};
	pthread_cond_timedwait(&wake, &L, &ts);
}

static char *sdup(const char *s) { return s ? strdup(s) : NULL; }

static void copy_str(char *dst, size_t cap, const char *src)
{
	snprintf(dst, cap, "%s", src ? src : "");
}

/* ---------------------------------------------------------------- UTF-16 text (Win32 ...W) */

/* Writes at most cap-1 UTF-16 units and a NUL; returns the units written. */
static size_t u8_to_u16(const char *s, uint16_t *out, size_t cap)
{
	if (!out || cap == 0)
		return 0;
	size_t n = 0;
	const unsigned char *p = (const unsigned char *)(s ? s : "");
	while (*p) {
		uint32_t c;
		int len;
		if (*p < 0x80) { c = *p; len = 1; }
		else if ((*p >> 5) == 6) { c = *p & 0x1F; len = 2; }
		else if ((*p >> 4) == 14) { c = *p & 0x0F; len = 3; }
		else if ((*p >> 3) == 30) { c = *p & 0x07; len = 4; }
		else { c = 0xFFFD; len = 1; }
		for (int i = 1; i < len; i++) {
			if ((p[i] & 0xC0) != 0x80) { c = 0xFFFD; len = i; break; }
			c = (c << 6) | (p[i] & 0x3F);
		}
		p += len;
		if (c >= 0x10000) {
			if (n + 2 > cap - 1)
				break;
			c -= 0x10000;
			out[n++] = (uint16_t)(0xD800 | (c >> 10));
			out[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
		} else {
			if (n + 1 > cap - 1)
				break;
			out[n++] = (uint16_t)c;
		}
	}
	out[n] = 0;
	return n;
}

static void u16_to_u8(const uint16_t *s, char *out, size_t cap)
{
	size_t n = 0;
	for (; s && *s; s++) {
		uint32_t c = *s;
		if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
			c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
			s++;
		}
		unsigned char b[4];
		int len;
		if (c < 0x80) { b[0] = (unsigned char)c; len = 1; }
		else if (c < 0x800) { b[0] = 0xC0 | (c >> 6); b[1] = 0x80 | (c & 0x3F); len = 2; }
		else if (c < 0x10000) { b[0] = 0xE0 | (c >> 12); b[1] = 0x80 | ((c >> 6) & 0x3F); b[2] = 0x80 | (c & 0x3F); len = 3; }
		else { b[0] = 0xF0 | (c >> 18); b[1] = 0x80 | ((c >> 12) & 0x3F); b[2] = 0x80 | ((c >> 6) & 0x3F); b[3] = 0x80 | (c & 0x3F); len = 4; }
		if (n + len + 1 > cap)
			break;
		memcpy(out + n, b, len);
		n += len;
	}
	if (cap)
		out[n] = 0;
}

/* ---------------------------------------------------------------- the stand-in machine file */

enum { WIN_VISIBLE, WIN_MINIMIZED, WIN_HIDDEN };
#define MAXN 64

typedef struct { char device[64]; int w, h; } m_display;
typedef struct { unsigned id, pid; int w, h, state; char title[256], cls[256], exe[512]; } m_window;
typedef struct { char id[256], name[256]; int w, h; } m_camera;
typedef struct { char id[256], name[256]; double db; } m_audio;
typedef struct { unsigned mods, vk; } m_chord;

static struct {
	m_display displays[MAXN];
	int ndisplays;
	m_window windows[MAXN];
	int nwindows;
	m_camera cameras[MAXN];
	int ncameras;
	m_audio mics[MAXN], playbacks[MAXN];
	int nmics, nplaybacks;
	m_chord held[MAXN];
	int nheld;
	bool nvenc;
} M;

static char machine_loaded_path[PATH_MAX];
static struct timespec machine_mtime;
static off_t machine_size = -1;
static int64_t machine_checked;

/* Window handles stay the same across re-reads: one per (pid, title, class, executable). */
static char *window_keys[4096];
static unsigned nwindow_keys;

#define HWND_BASE 0x10000u
#define HMONITOR_BASE 0x20000u
#define PROCESS_BASE 0x7A000000u
#define MODULE_HANDLE ((void *)(uintptr_t)0x7B000000u)

static unsigned window_id(const m_window *w)
{
	char key[1200];
	snprintf(key, sizeof key, "%u\1%s\1%s\1%s", w->pid, w->title, w->cls, w->exe);
	for (unsigned i = 0; i < nwindow_keys; i++)
		if (!strcmp(window_keys[i], key))
			return i + 1;
	if (nwindow_keys == sizeof window_keys / sizeof *window_keys)
		return 0;
	window_keys[nwindow_keys++] = strdup(key);
	return nwindow_keys;
}

/* "Ctrl+Alt+F9" -> MOD_CONTROL|MOD_ALT and VK_F9. */
static bool parse_chord(const char *text, m_chord *out)
{
	char buf[128];
	copy_str(buf, sizeof buf, text);
	out->mods = out->vk = 0;
	for (char *save = NULL, *part = strtok_r(buf, "+ \t", &save); part; part = strtok_r(NULL, "+ \t", &save)) {
		if (!strcasecmp(part, "ctrl") || !strcasecmp(part, "control")) out->mods |= 2;
		else if (!strcasecmp(part, "alt")) out->mods |= 1;
		else if (!strcasecmp(part, "shift")) out->mods |= 4;
		else if (!strcasecmp(part, "win")) out->mods |= 8;
		else if (strlen(part) == 1 && ((part[0] >= 'A' && part[0] <= 'Z') || (part[0] >= 'a' && part[0] <= 'z') || (part[0] >= '0' && part[0] <= '9')))
			out->vk = (unsigned)(part[0] >= 'a' ? part[0] - 32 : part[0]);
		else if ((part[0] == 'F' || part[0] == 'f') && atoi(part + 1) >= 1 && atoi(part + 1) <= 24)
			out->vk = 111 + (unsigned)atoi(part + 1);
		else
			out->vk = (unsigned)strtoul(part, NULL, 0);
	}
	return out->vk != 0;
}

static void machine_parse(FILE *f)
{
	memset(&M, 0, sizeof M);
	char line[2048];
	while (fgets(line, sizeof line, f)) {
		line[strcspn(line, "\r\n")] = 0;
		char *p = line + strspn(line, " \t");
		if (*p == '#' || !*p)
			continue;
		char kind[32];
		int n = 0, m = 0;
		if (sscanf(p, "%31s %n", kind, &n) < 1)
			continue;
		char *rest = p + n;
		if (!strcmp(kind, "display") && M.ndisplays < MAXN) {
			m_display *d = &M.displays[M.ndisplays];
			if (sscanf(rest, "%63s %d %d", d->device, &d->w, &d->h) == 3)
				M.ndisplays++;
		} else if (!strcmp(kind, "window") && M.nwindows < MAXN) {
			m_window *w = &M.windows[M.nwindows];
			char state[16];
			if (sscanf(rest, "%u %d %d %15s %n", &w->pid, &w->w, &w->h, state, &m) < 4)
				continue;
			char *spec = rest + m, *exe = strrchr(spec, '|');
			if (!exe)
				continue;
			*exe++ = 0;
			char *cls = strrchr(spec, '|');
			if (!cls)
				continue;
			*cls++ = 0;
			copy_str(w->title, sizeof w->title, spec);
			copy_str(w->cls, sizeof w->cls, cls);
			copy_str(w->exe, sizeof w->exe, exe);
			w->state = !strcmp(state, "minimized") ? WIN_MINIMIZED : !strcmp(state, "hidden") ? WIN_HIDDEN : WIN_VISIBLE;
			w->id = window_id(w);
			M.nwindows++;
		} else if (!strcmp(kind, "camera") && M.ncameras < MAXN) {
			m_camera *c = &M.cameras[M.ncameras];
			if (sscanf(rest, "%255s %d %d %n", c->id, &c->w, &c->h, &m) >= 3) {
				copy_str(c->name, sizeof c->name, rest + m);
				M.ncameras++;
			}
		} else if (!strcmp(kind, "microphone") || !strcmp(kind, "playback")) {
			bool mic = kind[0] == 'm';
			int *count = mic ? &M.nmics : &M.nplaybacks;
			if (*count >= MAXN)
				continue;
			m_audio *a = mic ? &M.mics[*count] : &M.playbacks[*count];
			char db[32];
			if (sscanf(rest, "%255s %31s %n", a->id, db, &m) >= 2) {
				a->db = strtod(db, NULL);
				copy_str(a->name, sizeof a->name, rest + m);
				(*count)++;
			}
		} else if (!strcmp(kind, "nvenc")) {
			M.nvenc = !strncasecmp(rest, "yes", 3);
		} else if (!strcmp(kind, "held") && M.nheld < MAXN) {
			if (parse_chord(rest, &M.held[M.nheld]))
				M.nheld++;
		}
	}
}

/* BRINOZO_STANDIN_MACHINE, else machine.txt in the folder above the loaded library (or the
 * first of the next folders up that has one). */
static void machine_path(char *out, size_t cap)
{
	const char *env = getenv("BRINOZO_STANDIN_MACHINE");
	if (env && *env) {
		copy_str(out, cap, env);
		return;
	}
	static char found[PATH_MAX];
	if (!found[0]) {
		Dl_info info;
		char dir[PATH_MAX] = ".";
		if (dladdr((void *)&machine_path, &info) && info.dli_fname)
			copy_str(dir, sizeof dir, info.dli_fname);
		char *slash = strrchr(dir, '/');
		if (slash) *slash = 0; else copy_str(dir, sizeof dir, ".");
		snprintf(found, sizeof found, "%s/../machine.txt", dir);
		for (int up = 1; up <= 3; up++) {
			char probe[PATH_MAX];
			size_t len = (size_t)snprintf(probe, sizeof probe, "%s", dir);
			for (int i = 0; i < up; i++)
				len += (size_t)snprintf(probe + len, sizeof probe - len, "/..");
			snprintf(probe + len, sizeof probe - len, "/machine.txt");
			if (access(probe, R_OK) == 0) {
				copy_str(found, sizeof found, probe);
				break;
			}
		}
	}
	copy_str(out, cap, found);
}

/* Re-reads the machine file when its path, time or size changed; checks at most every 100 ms. */
static void machine_refresh(void)
{
	int64_t t = now_ns();
	if (machine_size != -1 && t - machine_checked < 100000000LL)
		return;
	machine_checked = t;
	char path[PATH_MAX];
	machine_path(path, sizeof path);
	struct stat st;
	if (stat(path, &st) != 0) {
		if (machine_size != -2)
			memset(&M, 0, sizeof M);
		machine_size = -2; /* no machine: nothing attached */
		return;
	}
	if (machine_size == st.st_size && !strcmp(path, machine_loaded_path) &&
	    machine_mtime.tv_sec == st.st_mtim.tv_sec && machine_mtime.tv_nsec == st.st_mtim.tv_nsec)
		return;
	FILE *f = fopen(path, "r");
	if (!f)
		return;
	machine_parse(f);
	fclose(f);
	copy_str(machine_loaded_path, sizeof machine_loaded_path, path);
	machine_mtime = st.st_mtim;
	machine_size = st.st_size;
}

static m_window *window_of(const void *hwnd)
{
	uintptr_t v = (uintptr_t)hwnd;
	if (v <= HWND_BASE)
		return NULL;
	machine_refresh();
	for (int i = 0; i < M.nwindows; i++)
		if (M.windows[i].id == v - HWND_BASE)
			return &M.windows[i];
	return NULL;
}

static int display_of(const void *monitor)
{
	uintptr_t v = (uintptr_t)monitor;
	machine_refresh();
	if (v <= HMONITOR_BASE || v > HMONITOR_BASE + (uintptr_t)M.ndisplays)
		return -1;
	return (int)(v - HMONITOR_BASE - 1);
}

static const char *base_name(const char *path)
{
	const char *b = path;
	for (const char *p = path; *p; p++)
		if (*p == '\\' || *p == '/')
			b = p + 1;
	return b;
}

bool standin_machine_nvenc(void)
{
	pthread_mutex_lock(&L);
	machine_refresh();
	bool yes = M.nvenc;
	pthread_mutex_unlock(&L);
	return yes;
}

/* ---------------------------------------------------------------- callback slots */

/* One registered callback. The list holds one reference, each snapshot being called another. */
typedef struct slot {
	struct slot *next;
	char *name; /* signal name, or NULL */
	void *fn, *param;
	int refs, busy;
	bool removed;
} slot_t;

static _Thread_local slot_t *calling[32];
static _Thread_local int ncalling;

static void slot_add(slot_t **list, const char *name, void *fn, void *param)
{
	slot_t *s = calloc(1, sizeof *s);
	s->name = sdup(name);
	s->fn = fn;
	s->param = param;
	s->refs = 1;
	slot_t **end = list;
	while (*end)
		end = &(*end)->next;
	*end = s;
}

static void slot_unref(slot_t *s)
{
	if (--s->refs == 0) {
		free(s->name);
		free(s);
	}
}

/* Marks the slot removed and waits (L released meanwhile) for its calls on other threads. */
static void slot_retire(slot_t *s)
{
	s->removed = true;
	for (;;) {
		int mine = 0;
		for (int i = 0; i < ncalling; i++)
			mine += calling[i] == s;
		if (s->busy <= mine)
			break;
		pthread_cond_wait(&slot_idle, &L);
	}
	slot_unref(s);
}

static bool slot_remove(slot_t **list, const char *name, void *fn, void *param)
{
	for (slot_t **p = list; *p; p = &(*p)->next) {
		slot_t *s = *p;
		if (s->fn == fn && s->param == param && (!name || (s->name && !strcmp(s->name, name)))) {
			*p = s->next;
			slot_retire(s);
			return true;
		}
	}
	return false;
}

static void slot_clear(slot_t **list)
{
	while (*list) {
		slot_t *s = *list;
		*list = s->next;
		slot_retire(s);
	}
}

/* A referenced copy of the slots (named `name`, or all); release with slots_release. */
static slot_t **slots_snapshot(slot_t *list, const char *name, int *count)
{
	int n = 0;
	for (slot_t *s = list; s; s = s->next)
		n++;
	slot_t **arr = calloc((size_t)n + 1, sizeof *arr);
	n = 0;
	for (slot_t *s = list; s; s = s->next)
		if (!name || (s->name && !strcmp(s->name, name))) {
			s->refs++;
			arr[n++] = s;
		}
	*count = n;
	return arr;
}

static void slots_release(slot_t **arr, int n)
{
	for (int i = 0; i < n; i++)
		slot_unref(arr[i]);
	free(arr);
}

/* Called without L: whether the slot may still be called; pair with slot_end. */
static bool slot_begin(slot_t *s)
{
	pthread_mutex_lock(&L);
	bool ok = !s->removed && ncalling < 32;
	if (ok) {
		s->busy++;
		calling[ncalling++] = s;
	}
	pthread_mutex_unlock(&L);
	return ok;
}

static void slot_end(slot_t *s)
{
	pthread_mutex_lock(&L);
	s->busy--;
	ncalling--;
	pthread_cond_broadcast(&slot_idle);
	pthread_mutex_unlock(&L);
}

/* ---------------------------------------------------------------- signals and calldata */

typedef struct { slot_t *slots; } sighandler_t;
typedef void (*signal_cb)(void *data, void *calldata);

typedef struct cd_item {
	struct cd_item *next;
	char *name;
	bool is_string;
	size_t size;
	unsigned char *bytes;
} cd_item;
typedef struct { cd_item *items; } calldata_t;

void *standin_signal_handler_create(void) { return calloc(1, sizeof(sighandler_t)); }

void standin_signal_handler_destroy(void *handler)
{
	sighandler_t *h = handler;
	if (!h)
		return;
	pthread_mutex_lock(&L);
	slot_clear(&h->slots);
	pthread_mutex_unlock(&L);
	free(h);
}

void signal_handler_connect(void *handler, const char *signal, signal_cb callback, void *data)
{
	sighandler_t *h = handler;
	if (!h || !signal || !callback)
		return;
	pthread_mutex_lock(&L);
	slot_add(&h->slots, signal, (void *)callback, data);
	pthread_mutex_unlock(&L);
}

void signal_handler_disconnect(void *handler, const char *signal, signal_cb callback, void *data)
{
	sighandler_t *h = handler;
	if (!h || !signal)
		return;
	pthread_mutex_lock(&L);
	slot_remove(&h->slots, signal, (void *)callback, data);
	pthread_mutex_unlock(&L);
}

void standin_signal_emit(void *handler, const char *signal, void *calldata)
{
	sighandler_t *h = handler;
	if (!h || !signal)
		return;
	int n;
	pthread_mutex_lock(&L);
	slot_t **arr = slots_snapshot(h->slots, signal, &n);
	pthread_mutex_unlock(&L);
	for (int i = 0; i < n; i++)
		if (slot_begin(arr[i])) {
			((signal_cb)arr[i]->fn)(arr[i]->param, calldata);
			slot_end(arr[i]);
		}
	pthread_mutex_lock(&L);
	slots_release(arr, n);
	pthread_mutex_unlock(&L);
}

void *standin_calldata_create(void) { return calloc(1, sizeof(calldata_t)); }

static void calldata_put(calldata_t *cd, const char *name, const void *bytes, size_t size, bool is_string)
{
	if (!cd || !name)
		return;
	cd_item *it = cd->items;
	while (it && strcmp(it->name, name))
		it = it->next;
	if (!it) {
		it = calloc(1, sizeof *it);
		it->name = strdup(name);
		it->next = cd->items;
		cd->items = it;
	}
	free(it->bytes);
	it->bytes = malloc(size ? size : 1);
	memcpy(it->bytes, bytes, size);
	it->size = size;
	it->is_string = is_string;
}

void standin_calldata_set_string(void *calldata, const char *name, const char *value)
{
	if (!value)
		value = "";
	calldata_put(calldata, name, value, strlen(value) + 1, true);
}

void standin_calldata_set_int(void *calldata, const char *name, long long value)
{
	calldata_put(calldata, name, &value, sizeof value, false);
}

void standin_calldata_destroy(void *calldata)
{
	calldata_t *cd = calldata;
	if (!cd)
		return;
	while (cd->items) {
		cd_item *it = cd->items;
		cd->items = it->next;
		free(it->name);
		free(it->bytes);
		free(it);
	}
	free(cd);
}

static cd_item *calldata_find(void *calldata, const char *name)
{
	calldata_t *cd = calldata;
	for (cd_item *it = cd && name ? cd->items : NULL; it; it = it->next)
		if (!strcmp(it->name, name))
			return it;
	return NULL;
}

bool calldata_get_string(void *calldata, const char *name, const char **text)
{
	cd_item *it = calldata_find(calldata, name);
	if (!it || !it->is_string)
		return false;
	if (text)
		*text = (const char *)it->bytes;
	return true;
}

bool calldata_get_data(void *calldata, const char *name, void *out, size_t size)
{
	cd_item *it = calldata_find(calldata, name);
	if (!it || it->size != size || !out)
		return false;
	memcpy(out, it->bytes, size);
	return true;
}

/* ---------------------------------------------------------------- settings data */

enum { D_STRING, D_INT, D_DOUBLE, D_BOOL };
typedef struct d_item {
	struct d_item *next;
	char *name;
	int type;
	char *s;
	long long i;
	double d;
	bool b;
} d_item;
typedef struct { int refs; d_item *items; } data_t;

static d_item *data_slot(data_t *data, const char *name, int type)
{
	d_item *it = data->items;
	while (it && strcmp(it->name, name))
		it = it->next;
	if (!it) {
		it = calloc(1, sizeof *it);
		it->name = strdup(name);
		it->next = data->items;
		data->items = it;
	}
	free(it->s);
	it->s = NULL;
	it->type = type;
	return it;
}

static const d_item *data_find(const data_t *data, const char *name)
{
	for (const d_item *it = data && name ? data->items : NULL; it; it = it->next)
		if (!strcmp(it->name, name))
			return it;
	return NULL;
}

static const char *data_string(const data_t *data, const char *name)
{
	const d_item *it = data_find(data, name);
	return it && it->type == D_STRING ? it->s : NULL;
}

static long long data_int(const data_t *data, const char *name, long long def)
{
	const d_item *it = data_find(data, name);
	if (!it) return def;
	if (it->type == D_INT) return it->i;
	if (it->type == D_DOUBLE) return (long long)it->d;
	if (it->type == D_BOOL) return it->b;
	return def;
}

static double data_double(const data_t *data, const char *name, double def)
{
	const d_item *it = data_find(data, name);
	if (!it) return def;
	if (it->type == D_DOUBLE) return it->d;
	if (it->type == D_INT) return (double)it->i;
	return def;
}

static data_t *data_copy(const data_t *from)
{
	data_t *to = calloc(1, sizeof *to);
	to->refs = 1;
	for (const d_item *it = from ? from->items : NULL; it; it = it->next) {
		d_item *c = data_slot(to, it->name, it->type);
		c->s = sdup(it->s);
		c->i = it->i;
		c->d = it->d;
		c->b = it->b;
	}
	return to;
}

static void data_release_locked(data_t *data)
{
	if (!data || --data->refs > 0)
		return;
	while (data->items) {
		d_item *it = data->items;
		data->items = it->next;
		free(it->name);
		free(it->s);
		free(it);
	}
	free(data);
}

void *obs_data_create(void)
{
	data_t *data = calloc(1, sizeof *data);
	data->refs = 1;
	return data;
}

void obs_data_release(void *data)
{
	pthread_mutex_lock(&L);
	data_release_locked(data);
	pthread_mutex_unlock(&L);
}

void obs_data_set_string(void *data, const char *name, const char *value)
{
	if (!data || !name)
		return;
	pthread_mutex_lock(&L);
	data_slot(data, name, D_STRING)->s = strdup(value ? value : "");
	pthread_mutex_unlock(&L);
}

void obs_data_set_int(void *data, const char *name, long long value)
{
	if (!data || !name)
		return;
	pthread_mutex_lock(&L);
	data_slot(data, name, D_INT)->i = value;
	pthread_mutex_unlock(&L);
}

void obs_data_set_bool(void *data, const char *name, bool value)
{
	if (!data || !name)
		return;
	pthread_mutex_lock(&L);
	data_slot(data, name, D_BOOL)->b = value;
	pthread_mutex_unlock(&L);
}

void obs_data_set_double(void *data, const char *name, double value)
{
	if (!data || !name)
		return;
	pthread_mutex_lock(&L);
	data_slot(data, name, D_DOUBLE)->d = value;
	pthread_mutex_unlock(&L);
}

const char *standin_data_string(void *data, const char *name)
{
	pthread_mutex_lock(&L);
	const char *s = data_string(data, name);
	pthread_mutex_unlock(&L);
	return s;
}

long long standin_data_int(void *data, const char *name, long long def)
{
	pthread_mutex_lock(&L);
	long long v = data_int(data, name, def);
	pthread_mutex_unlock(&L);
	return v;
}

/* ---------------------------------------------------------------- core state */

struct obs_video_info_t { /* struct obs_video_info */
	const char *graphics_module;
	uint32_t fps_num, fps_den;
	uint32_t base_width, base_height;
	uint32_t output_width, output_height;
	int output_format;
	uint32_t adapter;
	bool gpu_conversion;
	int colorspace, range, scale_type;
};
struct obs_audio_info_t { uint32_t samples_per_sec; int speakers; };

struct view;
typedef struct video { struct video *next; uint32_t w, h; struct view *view; } video_t;

#define CHANNELS 64
struct source;
typedef struct view { struct view *next; struct source *channels[CHANNELS]; video_t *video; } view_t;

typedef struct module { struct module *next; char name[128]; bool loaded; } module_t;

static bool started;
static bool video_ready, audio_ready;
static struct obs_video_info_t ovi;
static struct obs_audio_info_t oai;
static video_t main_video;
static video_t *view_videos;   /* freed at obs_shutdown, since encoders may still name them */
static view_t *views;
static struct source *channels[CHANNELS];
static module_t *modules;
static slot_t *ticks;
static int av_level;
static char *data_paths[16];
static int ndata_paths;

static pthread_t clock_thread, meter_thread;
static bool clock_running, meter_running, stopping;
static uint32_t total_frames, lagged_frames;
static double active_fps;
static uint64_t average_frame_ns;

bool obs_initialized(void)
{
	pthread_mutex_lock(&L);
	bool yes = started;
	pthread_mutex_unlock(&L);
	return yes;
}

const char *obs_get_version_string(void) { return "30.1.2"; }

void obs_add_data_path(const char *path)
{
	if (!path)
		return;
	pthread_mutex_lock(&L);
	bool known = false;
	for (int i = 0; i < ndata_paths; i++)
		known |= !strcmp(data_paths[i], path);
	if (!known && ndata_paths < 16)
		data_paths[ndata_paths++] = strdup(path);
	pthread_mutex_unlock(&L);
}

void base_set_log_handler(void *handler, void *param) { (void)handler; (void)param; /* nothing is logged */ }

void av_log_set_level(int level)
{
	pthread_mutex_lock(&L);
	av_level = level;
	pthread_mutex_unlock(&L);
}

bool obs_reset_audio(const struct obs_audio_info_t *info)
{
	if (!info)
		return false;
	pthread_mutex_lock(&L);
	bool ok = started && info->samples_per_sec > 0;
	if (ok) {
		oai = *info;
		audio_ready = true;
	}
	pthread_mutex_unlock(&L);
	return ok;
}

void *obs_get_audio(void)
{
	pthread_mutex_lock(&L);
	void *audio = audio_ready ? (void *)&oai : NULL;
	pthread_mutex_unlock(&L);
	return audio;
}

static void *clock_main(void *unused);
static void *meter_main(void *unused);

/* OBS_VIDEO_SUCCESS 0, OBS_VIDEO_FAIL -1, OBS_VIDEO_INVALID_PARAM -3. */
int obs_reset_video(struct obs_video_info_t *info)
{
	if (!info)
		return -3;
	pthread_once(&wake_once, wake_init);
	pthread_mutex_lock(&L);
	int code = 0;
	if (!started)
		code = -1;
	else if (!info->fps_num || !info->fps_den || !info->base_width || !info->base_height || !info->output_width || !info->output_height)
		code = -3;
	else {
		ovi = *info;
		ovi.graphics_module = NULL; /* the caller frees its string */
		main_video.w = info->output_width;
		main_video.h = info->output_height;
		video_ready = true;
		if (!clock_running) {
			clock_running = true;
			pthread_create(&clock_thread, NULL, clock_main, NULL);
		}
		pthread_cond_broadcast(&wake);
	}
	pthread_mutex_unlock(&L);
	return code;
}

bool obs_get_video_info(struct obs_video_info_t *info)
{
	pthread_mutex_lock(&L);
	bool ok = video_ready && info;
	if (ok)
		*info = ovi;
	pthread_mutex_unlock(&L);
	return ok;
}

void *obs_get_video(void)
{
	pthread_mutex_lock(&L);
	void *video = video_ready ? &main_video : NULL;
	pthread_mutex_unlock(&L);
	return video;
}

bool obs_startup(const char *locale, const char *module_config_path, void *store)
{
	(void)locale; (void)module_config_path; (void)store;
	pthread_once(&wake_once, wake_init);
	pthread_mutex_lock(&L);
	bool ok = !started && !stopping;
	if (ok) {
		started = true;
		total_frames = lagged_frames = 0;
		active_fps = 0;
		average_frame_ns = 0;
		meter_running = true;
		pthread_create(&meter_thread, NULL, meter_main, NULL);
	}
	pthread_mutex_unlock(&L);
	return ok;
}

/* ---------------------------------------------------------------- modules and types */

typedef struct { const char *id, *module; int kind; bool input; } type_info;
enum { K_OTHER, K_SCENE, K_COLOR, K_IMAGE, K_MONITOR, K_WINDOW, K_DSHOW, K_WASAPI_IN, K_WASAPI_OUT, K_LIMITER };
static const type_info types[] = {
	{"window_capture", "win-capture", K_WINDOW, true},
	{"monitor_capture", "win-capture", K_MONITOR, true},
	{"wasapi_input_capture", "win-wasapi", K_WASAPI_IN, true},
	{"wasapi_output_capture", "win-wasapi", K_WASAPI_OUT, true},
	{"image_source", "image-source", K_IMAGE, true},
	{"color_source", "image-source", K_COLOR, true},
	{"dshow_input", "win-dshow", K_DSHOW, true},
	{"limiter_filter", "obs-filters", K_LIMITER, false},
};

static bool module_loaded_locked(const char *name)
{
	for (module_t *m = modules; m; m = m->next)
		if (m->loaded && !strcmp(m->name, name))
			return true;
	return false;
}

bool standin_module_loaded(const char *module)
{
	if (!module)
		return false;
	pthread_mutex_lock(&L);
	bool yes = module_loaded_locked(module);
	pthread_mutex_unlock(&L);
	return yes;
}

/* A type that a loaded module provides, or NULL. */
static const type_info *type_locked(const char *id)
{
	for (size_t i = 0; id && i < sizeof types / sizeof *types; i++)
		if (!strcmp(types[i].id, id))
			return module_loaded_locked(types[i].module) ? &types[i] : NULL;
	return NULL;
}

/* MODULE_SUCCESS 0, MODULE_ERROR -1, MODULE_FILE_NOT_FOUND -2. */
int obs_open_module(void **module, const char *path, const char *data_path)
{
	(void)data_path;
	if (module)
		*module = NULL;
	if (!module || !path)
		return -1;
	if (access(path, F_OK) != 0)
		return -2;
	module_t *m = calloc(1, sizeof *m);
	copy_str(m->name, sizeof m->name, base_name(path));
	size_t len = strlen(m->name);
	if (len > 4 && !strcasecmp(m->name + len - 4, ".dll"))
		m->name[len - 4] = 0;
	pthread_mutex_lock(&L);
	m->next = modules;
	modules = m;
	pthread_mutex_unlock(&L);
	*module = m;
	return 0;
}

bool obs_init_module(void *module)
{
	if (!module)
		return false;
	pthread_mutex_lock(&L);
	((module_t *)module)->loaded = true;
	pthread_mutex_unlock(&L);
	return true;
}

void obs_post_load_modules(void) {}

const char *obs_get_latest_input_type_id(const char *unversioned_id)
{
	pthread_mutex_lock(&L);
	const type_info *t = type_locked(unversioned_id);
	pthread_mutex_unlock(&L);
	return t && t->input ? t->id : NULL;
}

/* ---------------------------------------------------------------- sources and scenes */

typedef struct item {
	struct item *next;
	struct source *src;
	float x, y, bw, bh;
	int bounds_type;
	uint32_t align;
	bool visible;
} item_t;

#define MAX_FILTERS 16
typedef struct source {
	struct source *next; /* all sources */
	int refs, kind;
	char *id, *name;
	data_t *settings;
	bool enabled, muted;
	float volume;
	uint32_t mixers;
	int showing;
	sighandler_t *signals;
	struct source *filters[MAX_FILTERS];
	int nfilters;
	item_t *items; /* a scene's items */
	uint32_t image_w, image_h;
	char win_title[256], win_class[256], win_exe[512];
	bool hooked, hooking; /* window capture */
	bool activated;       /* camera: has been shown */
} source_t;

typedef struct volmeter { struct volmeter *next; source_t *src; slot_t *callbacks; } volmeter_t;
static source_t *sources;
static volmeter_t *volmeters;

static void source_release_locked(source_t *s);

static void source_free_locked(source_t *s)
{
	for (source_t **p = &sources; *p; p = &(*p)->next)
		if (*p == s) {
			*p = s->next;
			break;
		}
	for (volmeter_t *v = volmeters; v; v = v->next)
		if (v->src == s)
			v->src = NULL;
	for (int i = 0; i < s->nfilters; i++)
		source_release_locked(s->filters[i]);
	while (s->items) {
		item_t *it = s->items;
		s->items = it->next;
		source_release_locked(it->src);
		free(it);
	}
	slot_clear(&s->signals->slots);
	free(s->signals);
	data_release_locked(s->settings);
	free(s->id);
	free(s->name);
	free(s);
}

static void source_release_locked(source_t *s)
{
	if (s && --s->refs == 0)
		source_free_locked(s);
}

static source_t *source_new_locked(const char *id, const char *name, int kind, const data_t *settings)
{
	source_t *s = calloc(1, sizeof *s);
	s->refs = 1;
	s->kind = kind;
	s->id = strdup(id);
	s->name = strdup(name ? name : "");
	s->settings = data_copy(settings);
	s->enabled = true;
	s->volume = 1.0f;
	s->mixers = 0x3F;
	s->signals = standin_signal_handler_create();
	s->next = sources;
	sources = s;
	return s;
}

/* "#3A" -> ':' and "#22" -> '#', in one pass. */
static void unescape_window(char *dst, size_t cap, const char *src, size_t len)
{
	size_t n = 0;
	for (size_t i = 0; i < len && n + 1 < cap; i++) {
		if (i + 3 <= len && !strncmp(src + i, "#3A", 3)) { dst[n++] = ':'; i += 2; }
		else if (i + 3 <= len && !strncmp(src + i, "#22", 3)) { dst[n++] = '#'; i += 2; }
		else dst[n++] = src[i];
	}
	dst[n] = 0;
}

static void parse_window_setting(source_t *s)
{
	const char *w = data_string(s->settings, "window");
	if (!w)
		return;
	const char *c1 = strchr(w, ':'), *c2 = c1 ? strchr(c1 + 1, ':') : NULL;
	if (!c1 || !c2)
		return;
	unescape_window(s->win_title, sizeof s->win_title, w, (size_t)(c1 - w));
	unescape_window(s->win_class, sizeof s->win_class, c1 + 1, (size_t)(c2 - c1 - 1));
	unescape_window(s->win_exe, sizeof s->win_exe, c2 + 1, strlen(c2 + 1));
}

static uint32_t be32(const unsigned char *p) { return (uint32_t)p[0] << 24 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 8 | p[3]; }

/* Width and height from a PNG's IHDR or a JPEG's SOFn header; 0x0 otherwise. */
static void read_image_size(const char *path, uint32_t *w, uint32_t *h)
{
	*w = *h = 0;
	FILE *f = path ? fopen(path, "rb") : NULL;
	if (!f)
		return;
	unsigned char b[24];
	if (fread(b, 1, 24, f) == 24 && !memcmp(b, "\x89PNG\r\n\x1a\n", 8) && !memcmp(b + 12, "IHDR", 4)) {
		*w = be32(b + 16);
		*h = be32(b + 20);
	} else if (b[0] == 0xFF && b[1] == 0xD8) {
		fseek(f, 2, SEEK_SET);
		for (;;) {
			int c = fgetc(f);
			if (c != 0xFF)
				break;
			int m;
			while ((m = fgetc(f)) == 0xFF)
				;
			if (m == EOF || m == 0xD9 || m == 0xDA)
				break;
			if (m == 0x01 || (m >= 0xD0 && m <= 0xD7))
				continue;
			unsigned char seg[7];
			if (fread(seg, 1, 2, f) != 2)
				break;
			long len = seg[0] << 8 | seg[1];
			if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) {
				if (fread(seg + 2, 1, 5, f) == 5) {
					*h = (uint32_t)(seg[3] << 8 | seg[4]);
					*w = (uint32_t)(seg[5] << 8 | seg[6]);
				}
				break;
			}
			if (len < 2 || fseek(f, len - 2, SEEK_CUR) != 0)
				break;
		}
	}
	fclose(f);
}

void *obs_source_create_private(const char *id, const char *name, void *settings)
{
	pthread_mutex_lock(&L);
	const type_info *t = started ? type_locked(id) : NULL;
	source_t *s = t ? source_new_locked(id, name, t->kind, settings) : NULL;
	if (s && s->kind == K_WINDOW)
		parse_window_setting(s);
	char file[PATH_MAX] = "";
	if (s && s->kind == K_IMAGE)
		copy_str(file, sizeof file, data_string(s->settings, "file"));
	pthread_mutex_unlock(&L);
	if (s && s->kind == K_IMAGE) { /* file read without the lock; nobody else knows s yet */
		uint32_t w, h;
		read_image_size(file, &w, &h);
		pthread_mutex_lock(&L);
		s->image_w = w;
		s->image_h = h;
		pthread_mutex_unlock(&L);
	}
	return s;
}

void obs_source_release(void *source)
{
	pthread_mutex_lock(&L);
	source_release_locked(source);
	pthread_mutex_unlock(&L);
}

static bool reaches(const source_t *root, const source_t *target, int depth)
{
	if (!root || depth > 16)
		return false;
	if (root == target)
		return true;
	for (item_t *it = root->items; it; it = it->next)
		if (it->visible && reaches(it->src, target, depth + 1))
			return true;
	return false;
}

/* Showing: inc_showing, or reached through visible items from an output channel or a view. */
static bool showing_locked(const source_t *s)
{
	if (s->showing > 0)
		return true;
	for (int c = 0; c < CHANNELS; c++)
		if (reaches(channels[c], s, 0))
			return true;
	for (view_t *v = views; v; v = v->next)
		if (v->video)
			for (int c = 0; c < CHANNELS; c++)
				if (reaches(v->channels[c], s, 0))
					return true;
	return false;
}

/* The visible, restored window that a window_capture names, or NULL. */
static m_window *capture_window(const source_t *s)
{
	machine_refresh();
	if (!s->win_title[0] && !s->win_class[0])
		return NULL;
	for (int i = 0; i < M.nwindows; i++) {
		m_window *w = &M.windows[i];
		if (w->state == WIN_VISIBLE && !strcmp(w->title, s->win_title) && !strcmp(w->cls, s->win_class) &&
		    !strcasecmp(base_name(w->exe), base_name(s->win_exe)))
			return w;
	}
	return NULL;
}

static void scene_canvas(const source_t *scene, uint32_t *w, uint32_t *h)
{
	for (view_t *v = views; v; v = v->next)
		if (v->video)
			for (int c = 0; c < CHANNELS; c++)
				if (v->channels[c] == scene) {
					*w = v->video->w;
					*h = v->video->h;
					return;
				}
	*w = video_ready ? ovi.base_width : 0;
	*h = video_ready ? ovi.base_height : 0;
}

static void source_size_locked(source_t *s, uint32_t *w, uint32_t *h)
{
	*w = *h = 0;
	if (!s)
		return;
	machine_refresh();
	switch (s->kind) {
	case K_SCENE:
		scene_canvas(s, w, h);
		break;
	case K_COLOR:
		*w = (uint32_t)data_int(s->settings, "width", 0);
		*h = (uint32_t)data_int(s->settings, "height", 0);
		break;
	case K_IMAGE:
		*w = s->image_w;
		*h = s->image_h;
		break;
	case K_MONITOR: {
		const char *id = data_string(s->settings, "monitor_id");
		for (int i = 0; id && i < M.ndisplays; i++)
			if (!strcmp(M.displays[i].device, id)) {
				*w = (uint32_t)M.displays[i].w;
				*h = (uint32_t)M.displays[i].h;
			}
		break;
	}
	case K_WINDOW: {
		m_window *win = s->hooked ? capture_window(s) : NULL;
		if (win) {
			*w = (uint32_t)win->w;
			*h = (uint32_t)win->h;
		}
		break;
	}
	case K_DSHOW: {
		if (showing_locked(s))
			s->activated = true;
		const char *id = data_string(s->settings, "video_device_id");
		for (int i = 0; s->activated && id && i < M.ncameras; i++)
			if (!strcmp(M.cameras[i].id, id)) {
				*w = (uint32_t)M.cameras[i].w;
				*h = (uint32_t)M.cameras[i].h;
			}
		break;
	}
	}
}

uint32_t obs_source_get_width(void *source)
{
	uint32_t w, h;
	pthread_mutex_lock(&L);
	source_size_locked(source, &w, &h);
	pthread_mutex_unlock(&L);
	return w;
}

uint32_t obs_source_get_height(void *source)
{
	uint32_t w, h;
	pthread_mutex_lock(&L);
	source_size_locked(source, &w, &h);
	pthread_mutex_unlock(&L);
	return h;
}

#define SOURCE_SETTER(fn, field, type)                 \
	void fn(void *source, type value)              \
	{                                              \
		if (!source)                           \
			return;                        \
		pthread_mutex_lock(&L);                \
		((source_t *)source)->field = value;   \
		pthread_mutex_unlock(&L);              \
	}
SOURCE_SETTER(obs_source_set_enabled, enabled, bool)
SOURCE_SETTER(obs_source_set_muted, muted, bool)
SOURCE_SETTER(obs_source_set_volume, volume, float)
SOURCE_SETTER(obs_source_set_audio_mixers, mixers, uint32_t)

bool obs_source_enabled(void *source)
{
	if (!source)
		return false;
	pthread_mutex_lock(&L);
	bool yes = ((source_t *)source)->enabled;
	pthread_mutex_unlock(&L);
	return yes;
}

void obs_source_inc_showing(void *source)
{
	if (!source)
		return;
	pthread_mutex_lock(&L);
	((source_t *)source)->showing++;
	pthread_mutex_unlock(&L);
}

void obs_source_dec_showing(void *source)
{
	if (!source)
		return;
	pthread_mutex_lock(&L);
	if (((source_t *)source)->showing > 0)
		((source_t *)source)->showing--;
	pthread_mutex_unlock(&L);
}

void *obs_source_get_signal_handler(void *source)
{
	return source ? ((source_t *)source)->signals : NULL;
}

void obs_source_filter_add(void *source, void *filter)
{
	source_t *s = source, *f = filter;
	if (!s || !f || s == f)
		return;
	pthread_mutex_lock(&L);
	bool present = false;
	for (int i = 0; i < s->nfilters; i++)
		present |= s->filters[i] == f;
	if (!present && s->nfilters < MAX_FILTERS) {
		f->refs++;
		s->filters[s->nfilters++] = f;
	}
	pthread_mutex_unlock(&L);
}

void obs_source_filter_remove(void *source, void *filter)
{
	source_t *s = source;
	if (!s || !filter)
		return;
	pthread_mutex_lock(&L);
	for (int i = 0; i < s->nfilters; i++)
		if (s->filters[i] == filter) {
			memmove(&s->filters[i], &s->filters[i + 1], (size_t)(s->nfilters - i - 1) * sizeof *s->filters);
			s->nfilters--;
			source_release_locked(filter);
			break;
		}
	pthread_mutex_unlock(&L);
}

void *obs_source_get_filter_by_name(void *source, const char *name)
{
	source_t *s = source, *found = NULL;
	if (!s || !name)
		return NULL;
	pthread_mutex_lock(&L);
	for (int i = 0; i < s->nfilters && !found; i++)
		if (!strcmp(s->filters[i]->name, name))
			found = s->filters[i];
	if (found)
		found->refs++;
	pthread_mutex_unlock(&L);
	return found;
}

/* A scene is its own source: obs_scene_t and its obs_source_t are the same object here. */
void *obs_scene_create_private(const char *name)
{
	pthread_mutex_lock(&L);
	source_t *s = started ? source_new_locked("scene", name, K_SCENE, NULL) : NULL;
	pthread_mutex_unlock(&L);
	return s;
}

void obs_scene_release(void *scene) { obs_source_release(scene); }

void *obs_scene_get_source(void *scene) { return scene; }

void *obs_scene_add(void *scene, void *source)
{
	source_t *sc = scene, *src = source;
	if (!sc || !src || sc->kind != K_SCENE)
		return NULL;
	pthread_mutex_lock(&L);
	item_t *it = NULL;
	if (!reaches(src, sc, 0)) { /* no scene inside itself */
		it = calloc(1, sizeof *it);
		it->src = src;
		src->refs++;
		it->visible = true;
		item_t **end = &sc->items;
		while (*end)
			end = &(*end)->next;
		*end = it;
	}
	pthread_mutex_unlock(&L);
	return it;
}

struct vec2_t { float x, y; };

void obs_sceneitem_set_pos(void *item, const struct vec2_t *pos)
{
	if (!item || !pos)
		return;
	pthread_mutex_lock(&L);
	((item_t *)item)->x = pos->x;
	((item_t *)item)->y = pos->y;
	pthread_mutex_unlock(&L);
}

void obs_sceneitem_set_bounds(void *item, const struct vec2_t *bounds)
{
	if (!item || !bounds)
		return;
	pthread_mutex_lock(&L);
	((item_t *)item)->bw = bounds->x;
	((item_t *)item)->bh = bounds->y;
	pthread_mutex_unlock(&L);
}

void obs_sceneitem_set_bounds_type(void *item, int type)
{
	if (!item)
		return;
	pthread_mutex_lock(&L);
	((item_t *)item)->bounds_type = type;
	pthread_mutex_unlock(&L);
}

void obs_sceneitem_set_alignment(void *item, uint32_t alignment)
{
	if (!item)
		return;
	pthread_mutex_lock(&L);
	((item_t *)item)->align = alignment;
	pthread_mutex_unlock(&L);
}

bool obs_sceneitem_set_visible(void *item, bool visible)
{
	if (!item)
		return false;
	pthread_mutex_lock(&L);
	((item_t *)item)->visible = visible;
	pthread_mutex_unlock(&L);
	return true;
}

static void set_channel(source_t **slot, source_t *source)
{
	if (source)
		source->refs++;
	source_t *old = *slot;
	*slot = source;
	source_release_locked(old);
}

void obs_set_output_source(uint32_t channel, void *source)
{
	if (channel >= CHANNELS)
		return;
	pthread_mutex_lock(&L);
	set_channel(&channels[channel], source);
	pthread_mutex_unlock(&L);
}

void *obs_view_create(void)
{
	view_t *v = calloc(1, sizeof *v);
	pthread_mutex_lock(&L);
	v->next = views;
	views = v;
	pthread_mutex_unlock(&L);
	return v;
}

void obs_view_set_source(void *view, uint32_t channel, void *source)
{
	if (!view || channel >= CHANNELS)
		return;
	pthread_mutex_lock(&L);
	set_channel(&((view_t *)view)->channels[channel], source);
	pthread_mutex_unlock(&L);
}

/* A video of the view's own size (output size of the given obs_video_info). */
void *obs_view_add2(void *view, const struct obs_video_info_t *info)
{
	view_t *v = view;
	if (!v || !info || !info->output_width || !info->output_height)
		return NULL;
	pthread_mutex_lock(&L);
	video_t *video = NULL;
	if (started && video_ready && !v->video) {
		video = calloc(1, sizeof *video);
		video->w = info->output_width;
		video->h = info->output_height;
		video->view = v;
		video->next = view_videos;
		view_videos = video;
		v->video = video;
	}
	pthread_mutex_unlock(&L);
	return video;
}

void obs_view_remove(void *view)
{
	if (!view)
		return;
	pthread_mutex_lock(&L);
	view_t *v = view;
	if (v->video)
		v->video->view = NULL;
	v->video = NULL;
	pthread_mutex_unlock(&L);
}

void obs_view_destroy(void *view)
{
	view_t *v = view;
	if (!v)
		return;
	pthread_mutex_lock(&L);
	for (view_t **p = &views; *p; p = &(*p)->next)
		if (*p == v) {
			*p = v->next;
			break;
		}
	if (v->video)
		v->video->view = NULL;
	for (int c = 0; c < CHANNELS; c++)
		set_channel(&v->channels[c], NULL);
	pthread_mutex_unlock(&L);
	free(v);
}

/* ---------------------------------------------------------------- videos for outputs.c */

void standin_video_size(void *video, uint32_t *width, uint32_t *height)
{
	video_t *v = video;
	pthread_mutex_lock(&L);
	if (width) *width = v ? v->w : 0;
	if (height) *height = v ? v->h : 0;
	pthread_mutex_unlock(&L);
}

double standin_video_fps(void)
{
	pthread_mutex_lock(&L);
	double fps = video_ready ? (double)ovi.fps_num / ovi.fps_den : 0;
	pthread_mutex_unlock(&L);
	return fps;
}

/* "WxH" then "; <name> x,y WxH" per visible item of the scene on the video's channel 0
 * (bounds when set, else the source's size). Returns the length written (at most capacity-1). */
size_t standin_video_describe(void *video, char *buffer, size_t capacity)
{
	video_t *v = video;
	if (!buffer || !capacity)
		return 0;
	pthread_mutex_lock(&L);
	size_t n = 0;
#define PUT(...) (n += (size_t)snprintf(buffer + (n < capacity ? n : capacity - 1), n < capacity ? capacity - n : 1, __VA_ARGS__))
	PUT("%ux%u", v ? v->w : 0, v ? v->h : 0);
	source_t *root = !v ? NULL : v == &main_video ? channels[0] : v->view ? v->view->channels[0] : NULL;
	if (root && root->kind == K_SCENE) {
		for (item_t *it = root->items; it; it = it->next) {
			if (!it->visible)
				continue;
			uint32_t w, h;
			if (it->bounds_type != 0 && it->bw > 0 && it->bh > 0) {
				w = (uint32_t)lroundf(it->bw);
				h = (uint32_t)lroundf(it->bh);
			} else
				source_size_locked(it->src, &w, &h);
			PUT("; %s %ld,%ld %ux%u", it->src->name, lroundf(it->x), lroundf(it->y), w, h);
		}
	} else if (root) {
		uint32_t w, h;
		source_size_locked(root, &w, &h);
		PUT("; %s 0,0 %ux%u", root->name, w, h);
	}
#undef PUT
	pthread_mutex_unlock(&L);
	return n < capacity ? n : capacity - 1;
}

/* ---------------------------------------------------------------- properties */

typedef struct { char *name, *str; long long num; bool disabled; } list_item;
typedef struct property { struct property *next; char *name; list_item *items; size_t count; } property_t;
typedef struct { property_t *first; } properties_t;

static property_t *prop_add(properties_t *ps, const char *name)
{
	property_t *p = calloc(1, sizeof *p);
	p->name = strdup(name);
	p->next = ps->first;
	ps->first = p;
	return p;
}

static void prop_item(property_t *p, const char *name, const char *str, long long num)
{
	p->items = realloc(p->items, (p->count + 1) * sizeof *p->items);
	p->items[p->count++] = (list_item){strdup(name), sdup(str), num, false};
}

void *obs_get_source_properties(const char *id)
{
	pthread_mutex_lock(&L);
	const type_info *t = type_locked(id);
	properties_t *ps = t ? calloc(1, sizeof *ps) : NULL;
	machine_refresh();
	if (t && t->kind == K_WINDOW) {
		property_t *p = prop_add(ps, "method");
		prop_item(p, "Automatic", NULL, 0);
		prop_item(p, "BitBlt (Windows 7 and up)", NULL, 1);
		prop_item(p, "Windows 10 (1903 and up)", NULL, 2);
		prop_add(ps, "window");
	} else if (t && t->kind == K_DSHOW) {
		property_t *p = prop_add(ps, "video_device_id");
		for (int i = 0; i < M.ncameras; i++)
			prop_item(p, M.cameras[i].name, M.cameras[i].id, 0);
	} else if (t && (t->kind == K_WASAPI_IN || t->kind == K_WASAPI_OUT)) {
		property_t *p = prop_add(ps, "device_id");
		prop_item(p, "Default", "default", 0);
		bool in = t->kind == K_WASAPI_IN;
		for (int i = 0; i < (in ? M.nmics : M.nplaybacks); i++)
			prop_item(p, in ? M.mics[i].name : M.playbacks[i].name, in ? M.mics[i].id : M.playbacks[i].id, 0);
	}
	pthread_mutex_unlock(&L);
	return ps;
}

void *obs_properties_get(void *properties, const char *name)
{
	properties_t *ps = properties;
	for (property_t *p = ps && name ? ps->first : NULL; p; p = p->next)
		if (!strcmp(p->name, name))
			return p;
	return NULL;
}

void obs_properties_destroy(void *properties)
{
	properties_t *ps = properties;
	while (ps && ps->first) {
		property_t *p = ps->first;
		ps->first = p->next;
		for (size_t i = 0; i < p->count; i++) {
			free(p->items[i].name);
			free(p->items[i].str);
		}
		free(p->items);
		free(p->name);
		free(p);
	}
	free(ps);
}

size_t obs_property_list_item_count(void *property) { return property ? ((property_t *)property)->count : 0; }

static list_item *prop_at(void *property, size_t index)
{
	property_t *p = property;
	return p && index < p->count ? &p->items[index] : NULL;
}

const char *obs_property_list_item_name(void *property, size_t index)
{
	list_item *it = prop_at(property, index);
	return it ? it->name : NULL;
}

const char *obs_property_list_item_string(void *property, size_t index)
{
	list_item *it = prop_at(property, index);
	return it ? it->str : NULL;
}

long long obs_property_list_item_int(void *property, size_t index)
{
	list_item *it = prop_at(property, index);
	return it ? it->num : 0;
}

bool obs_property_list_item_disabled(void *property, size_t index)
{
	list_item *it = prop_at(property, index);
	return it ? it->disabled : false;
}

/* ---------------------------------------------------------------- audio meters */

typedef void (*volmeter_cb)(void *param, const float *magnitude, const float *peak, const float *input_peak);

void *obs_volmeter_create(int type)
{
	(void)type;
	volmeter_t *v = calloc(1, sizeof *v);
	pthread_mutex_lock(&L);
	v->next = volmeters;
	volmeters = v;
	pthread_mutex_unlock(&L);
	return v;
}

void obs_volmeter_destroy(void *volmeter)
{
	volmeter_t *v = volmeter;
	if (!v)
		return;
	pthread_mutex_lock(&L);
	for (volmeter_t **p = &volmeters; *p; p = &(*p)->next)
		if (*p == v) {
			*p = v->next;
			break;
		}
	slot_clear(&v->callbacks);
	pthread_mutex_unlock(&L);
	free(v);
}

bool obs_volmeter_attach_source(void *volmeter, void *source)
{
	if (!volmeter || !source)
		return false;
	pthread_mutex_lock(&L);
	((volmeter_t *)volmeter)->src = source; /* not a reference: cleared when the source goes */
	pthread_mutex_unlock(&L);
	return true;
}

void obs_volmeter_detach_source(void *volmeter)
{
	if (!volmeter)
		return;
	pthread_mutex_lock(&L);
	((volmeter_t *)volmeter)->src = NULL;
	pthread_mutex_unlock(&L);
}

void obs_volmeter_add_callback(void *volmeter, volmeter_cb callback, void *param)
{
	if (!volmeter || !callback)
		return;
	pthread_mutex_lock(&L);
	slot_add(&((volmeter_t *)volmeter)->callbacks, NULL, (void *)callback, param);
	pthread_mutex_unlock(&L);
}

void obs_volmeter_remove_callback(void *volmeter, volmeter_cb callback, void *param)
{
	if (!volmeter)
		return;
	pthread_mutex_lock(&L);
	slot_remove(&((volmeter_t *)volmeter)->callbacks, NULL, (void *)callback, param);
	pthread_mutex_unlock(&L);
}

/* The device's level in dB; "default" is the first device of its kind. */
static double device_db(const source_t *s)
{
	bool in = s->kind == K_WASAPI_IN;
	if (!in && s->kind != K_WASAPI_OUT)
		return -INFINITY;
	const char *id = data_string(s->settings, "device_id");
	int n = in ? M.nmics : M.nplaybacks;
	const m_audio *list = in ? M.mics : M.playbacks;
	if (!id || !strcmp(id, "default"))
		return n ? list[0].db : -INFINITY;
	for (int i = 0; i < n; i++)
		if (!strcmp(list[i].id, id))
			return list[i].db;
	return -INFINITY;
}

typedef struct { slot_t *slot; float level, input; } meter_call;

static void *meter_main(void *unused)
{
	(void)unused;
	pthread_mutex_lock(&L);
	int64_t next = now_ns();
	while (meter_running) {
		next += 50000000LL;
		while (meter_running && now_ns() < next)
			wait_until(next);
		if (!meter_running)
			break;
		machine_refresh();
		size_t n = 0, cap = 0;
		meter_call *calls = NULL;
		for (volmeter_t *v = volmeters; v; v = v->next) {
			if (!v->src)
				continue;
			source_t *s = v->src;
			double input = device_db(s), level = input;
			if (!s->enabled || s->muted || s->volume <= 0)
				level = -INFINITY;
			else
				level += 20.0 * log10(s->volume);
			for (int i = 0; i < s->nfilters; i++)
				if (s->filters[i]->kind == K_LIMITER && s->filters[i]->enabled) {
					double threshold = data_double(s->filters[i]->settings, "threshold", 0.0);
					if (level > threshold)
						level = threshold;
				}
			for (slot_t *c = v->callbacks; c; c = c->next) {
				if (n == cap)
					calls = realloc(calls, (cap = cap * 2 + 4) * sizeof *calls);
				c->refs++;
				calls[n++] = (meter_call){c, (float)level, (float)input};
			}
		}
		pthread_mutex_unlock(&L);
		for (size_t i = 0; i < n; i++) {
			float magnitude[8], peak[8], input_peak[8];
			for (int ch = 0; ch < 8; ch++) {
				magnitude[ch] = peak[ch] = calls[i].level;
				input_peak[ch] = calls[i].input;
			}
			if (slot_begin(calls[i].slot)) {
				((volmeter_cb)calls[i].slot->fn)(calls[i].slot->param, magnitude, peak, input_peak);
				slot_end(calls[i].slot);
			}
		}
		pthread_mutex_lock(&L);
		for (size_t i = 0; i < n; i++)
			slot_unref(calls[i].slot);
		free(calls);
	}
	pthread_mutex_unlock(&L);
	return NULL;
}

/* ---------------------------------------------------------------- preview displays */

struct gs_init_data_t { void *hwnd; uint32_t cx, cy, num_backbuffers; int format, zsformat; uint32_t adapter; };
typedef struct display { struct display *next; uint32_t cx, cy; bool enabled; slot_t *draws; } display_t;
typedef void (*draw_cb)(void *data, uint32_t cx, uint32_t cy);
typedef void (*tick_cb)(void *param, float seconds);
static display_t *displays;

void *obs_display_create(const struct gs_init_data_t *data, uint32_t background)
{
	(void)background;
	if (!data)
		return NULL;
	pthread_mutex_lock(&L);
	display_t *d = NULL;
	if (started && video_ready) {
		d = calloc(1, sizeof *d);
		d->cx = data->cx;
		d->cy = data->cy;
		d->enabled = true;
		d->next = displays;
		displays = d;
	}
	pthread_mutex_unlock(&L);
	return d;
}

void obs_display_destroy(void *display)
{
	display_t *d = display;
	if (!d)
		return;
	pthread_mutex_lock(&L);
	for (display_t **p = &displays; *p; p = &(*p)->next)
		if (*p == d) {
			*p = d->next;
			break;
		}
	slot_clear(&d->draws);
	pthread_mutex_unlock(&L);
	free(d);
}

void obs_display_resize(void *display, uint32_t cx, uint32_t cy)
{
	if (!display)
		return;
	pthread_mutex_lock(&L);
	((display_t *)display)->cx = cx;
	((display_t *)display)->cy = cy;
	pthread_mutex_unlock(&L);
}

void obs_display_set_enabled(void *display, bool enabled)
{
	if (!display)
		return;
	pthread_mutex_lock(&L);
	((display_t *)display)->enabled = enabled;
	pthread_mutex_unlock(&L);
}

void obs_display_add_draw_callback(void *display, draw_cb draw, void *param)
{
	if (!display || !draw)
		return;
	pthread_mutex_lock(&L);
	slot_add(&((display_t *)display)->draws, NULL, (void *)draw, param);
	pthread_mutex_unlock(&L);
}

void obs_display_remove_draw_callback(void *display, draw_cb draw, void *param)
{
	if (!display)
		return;
	pthread_mutex_lock(&L);
	slot_remove(&((display_t *)display)->draws, NULL, (void *)draw, param);
	pthread_mutex_unlock(&L);
}

/* Graphics calls draw nothing. */
void obs_render_main_texture(void) {}
void gs_viewport_push(void) {}
void gs_viewport_pop(void) {}
void gs_projection_push(void) {}
void gs_projection_pop(void) {}
void gs_matrix_push(void) {}
void gs_matrix_pop(void) {}
void gs_matrix_identity(void) {}
void gs_set_viewport(int x, int y, int cx, int cy) { (void)x; (void)y; (void)cx; (void)cy; }
void gs_ortho(float left, float right, float top, float bottom, float znear, float zfar)
{
	(void)left; (void)right; (void)top; (void)bottom; (void)znear; (void)zfar;
}

/* ---------------------------------------------------------------- the frame clock */

void obs_add_tick_callback(tick_cb tick, void *param)
{
	if (!tick)
		return;
	pthread_mutex_lock(&L);
	slot_add(&ticks, NULL, (void *)tick, param);
	pthread_mutex_unlock(&L);
}

void obs_remove_tick_callback(tick_cb tick, void *param)
{
	pthread_mutex_lock(&L);
	slot_remove(&ticks, NULL, (void *)tick, param);
	pthread_mutex_unlock(&L);
}

double obs_get_active_fps(void)
{
	pthread_mutex_lock(&L);
	double fps = active_fps;
	pthread_mutex_unlock(&L);
	return fps;
}

uint64_t obs_get_average_frame_time_ns(void)
{
	pthread_mutex_lock(&L);
	uint64_t ns = average_frame_ns;
	pthread_mutex_unlock(&L);
	return ns;
}

uint32_t obs_get_lagged_frames(void)
{
	pthread_mutex_lock(&L);
	uint32_t n = lagged_frames;
	pthread_mutex_unlock(&L);
	return n;
}

uint32_t obs_get_total_frames(void)
{
	pthread_mutex_lock(&L);
	uint32_t n = total_frames;
	pthread_mutex_unlock(&L);
	return n;
}

typedef struct { slot_t *slot; uint32_t cx, cy; } draw_call;
typedef struct { source_t *src; calldata_t *cd; } hook_call;

static void *clock_main(void *unused)
{
	(void)unused;
	pthread_mutex_lock(&L);
	int64_t next = now_ns(), last = next, window_start = next, window_work = 0;
	uint32_t window_frames = 0;
	while (clock_running) {
		int64_t interval = 1000000000LL * ovi.fps_den / ovi.fps_num;
		next += interval;
		while (clock_running && now_ns() < next)
			wait_until(next);
		if (!clock_running)
			break;
		int64_t t = now_ns();
		if (t - next >= interval) { /* the frames this clock could not keep up with */
			int64_t missed = (t - next) / interval;
			lagged_frames += (uint32_t)missed;
			next += missed * interval;
		}
		machine_refresh();

		/* Window captures: "hooked" once each time their window is found while showing. */
		size_t nhooks = 0, hooks_cap = 0;
		hook_call *hooks = NULL;
		for (source_t *s = sources; s; s = s->next) {
			if (s->kind != K_WINDOW || s->hooking)
				continue;
			m_window *w = capture_window(s);
			if (!w)
				s->hooked = false;
			else if (!s->hooked && showing_locked(s)) {
				calldata_t *cd = standin_calldata_create();
				standin_calldata_set_string(cd, "title", w->title);
				standin_calldata_set_string(cd, "class", w->cls);
				standin_calldata_set_string(cd, "executable", base_name(w->exe));
				s->hooking = true;
				s->refs++;
				if (nhooks == hooks_cap)
					hooks = realloc(hooks, (hooks_cap = hooks_cap * 2 + 2) * sizeof *hooks);
				hooks[nhooks++] = (hook_call){s, cd};
			}
		}
		int nticks;
		slot_t **tick_arr = slots_snapshot(ticks, NULL, &nticks);
		size_t ndraws = 0, draws_cap = 0;
		draw_call *draws = NULL;
		for (display_t *d = displays; d; d = d->next)
			for (slot_t *c = d->enabled ? d->draws : NULL; c; c = c->next) {
				if (ndraws == draws_cap)
					draws = realloc(draws, (draws_cap = draws_cap * 2 + 2) * sizeof *draws);
				c->refs++;
				draws[ndraws++] = (draw_call){c, d->cx, d->cy};
			}
		pthread_mutex_unlock(&L);

		float seconds = (float)((t - last) / 1e9);
		last = t;
		for (int i = 0; i < nticks; i++)
			if (slot_begin(tick_arr[i])) {
				((tick_cb)tick_arr[i]->fn)(tick_arr[i]->param, seconds);
				slot_end(tick_arr[i]);
			}
		for (size_t i = 0; i < nhooks; i++)
			standin_signal_emit(hooks[i].src->signals, "hooked", hooks[i].cd);
		for (size_t i = 0; i < ndraws; i++)
			if (slot_begin(draws[i].slot)) {
				((draw_cb)draws[i].slot->fn)(draws[i].slot->param, draws[i].cx, draws[i].cy);
				slot_end(draws[i].slot);
			}

		pthread_mutex_lock(&L);
		/* Frames (a size) come only after the hooked signal has been handled. */
		for (size_t i = 0; i < nhooks; i++) {
			hooks[i].src->hooking = false;
			hooks[i].src->hooked = true;
			standin_calldata_destroy(hooks[i].cd);
			source_release_locked(hooks[i].src);
		}
		free(hooks);
		slots_release(tick_arr, nticks);
		for (size_t i = 0; i < ndraws; i++)
			slot_unref(draws[i].slot);
		free(draws);
		total_frames++;
		window_frames++;
		int64_t done = now_ns();
		window_work += done - t;
		if (done - window_start >= 1000000000LL) {
			active_fps = window_frames * 1e9 / (double)(done - window_start);
			average_frame_ns = (uint64_t)(window_work / window_frames);
			window_start = done;
			window_frames = 0;
			window_work = 0;
		}
	}
	pthread_mutex_unlock(&L);
	return NULL;
}

void obs_shutdown(void)
{
	pthread_mutex_lock(&L);
	if (!started || stopping) {
		pthread_mutex_unlock(&L);
		return;
	}
	stopping = true;
	bool had_clock = clock_running, had_meter = meter_running;
	clock_running = meter_running = false;
	pthread_cond_broadcast(&wake);
	pthread_mutex_unlock(&L);
	if (had_clock) {
		if (pthread_equal(clock_thread, pthread_self())) pthread_detach(clock_thread);
		else pthread_join(clock_thread, NULL);
	}
	if (had_meter) {
		if (pthread_equal(meter_thread, pthread_self())) pthread_detach(meter_thread);
		else pthread_join(meter_thread, NULL);
	}
	pthread_mutex_lock(&L);
	for (int c = 0; c < CHANNELS; c++)
		set_channel(&channels[c], NULL);
	slot_clear(&ticks);
	while (modules) {
		module_t *m = modules;
		modules = m->next;
		free(m);
	}
	for (view_t *v = views; v; v = v->next)
		v->video = NULL;
	while (view_videos) {
		video_t *v = view_videos;
		view_videos = v->next;
		free(v);
	}
	video_ready = audio_ready = false;
	memset(&ovi, 0, sizeof ovi);
	main_video.w = main_video.h = 0;
	active_fps = 0;
	average_frame_ns = 0;
	started = stopping = false;
	pthread_mutex_unlock(&L);
}

/* ================================================================ Windows: user32 */

typedef int (*enum_windows_cb)(void *hwnd, intptr_t param);
typedef struct { int32_t left, top, right, bottom; } rect_t;
typedef int (*enum_monitors_cb)(void *monitor, void *dc, rect_t *rect, intptr_t param);
typedef struct { uint32_t size; rect_t monitor, work; uint32_t flags; uint16_t device[32]; } monitor_info_t;

int EnumWindows(enum_windows_cb callback, intptr_t param)
{
	if (!callback)
		return 0;
	void *handles[MAXN];
	pthread_mutex_lock(&L);
	machine_refresh();
	int n = M.nwindows;
	for (int i = 0; i < n; i++)
		handles[i] = (void *)(uintptr_t)(HWND_BASE + M.windows[i].id);
	pthread_mutex_unlock(&L);
	for (int i = 0; i < n; i++)
		if (!callback(handles[i], param))
			return 0;
	return 1;
}

int IsWindow(void *hwnd)
{
	pthread_mutex_lock(&L);
	int yes = window_of(hwnd) != NULL;
	pthread_mutex_unlock(&L);
	return yes;
}

int IsWindowVisible(void *hwnd)
{
	pthread_mutex_lock(&L);
	m_window *w = window_of(hwnd);
	int yes = w && w->state != WIN_HIDDEN;
	pthread_mutex_unlock(&L);
	return yes;
}

int IsIconic(void *hwnd)
{
	pthread_mutex_lock(&L);
	m_window *w = window_of(hwnd);
	int yes = w && w->state == WIN_MINIMIZED;
	pthread_mutex_unlock(&L);
	return yes;
}

static int window_text(void *hwnd, uint16_t *buffer, int capacity, bool cls)
{
	if (!buffer || capacity <= 0)
		return 0;
	pthread_mutex_lock(&L);
	m_window *w = window_of(hwnd);
	int n = (int)u8_to_u16(w ? (cls ? w->cls : w->title) : "", buffer, (size_t)capacity);
	pthread_mutex_unlock(&L);
	return n;
}

int GetWindowTextW(void *hwnd, uint16_t *buffer, int capacity) { return window_text(hwnd, buffer, capacity, false); }
int GetClassNameW(void *hwnd, uint16_t *buffer, int capacity) { return window_text(hwnd, buffer, capacity, true); }

int GetClientRect(void *hwnd, rect_t *rect)
{
	pthread_mutex_lock(&L);
	m_window *w = window_of(hwnd);
	if (w && rect)
		*rect = w->state == WIN_MINIMIZED ? (rect_t){0, 0, 0, 0} : (rect_t){0, 0, w->w, w->h};
	pthread_mutex_unlock(&L);
	return w && rect;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
	pthread_mutex_lock(&L);
	m_window *w = window_of(hwnd);
	if (pid)
		*pid = w ? w->pid : 0;
	uint32_t thread = w ? w->pid + 4 + w->id : 0;
	pthread_mutex_unlock(&L);
	return thread;
}

static rect_t display_rect(int index)
{
	int x = 0;
	for (int i = 0; i < index; i++)
		x += M.displays[i].w;
	return (rect_t){x, 0, x + M.displays[index].w, M.displays[index].h};
}

int EnumDisplayMonitors(void *dc, const rect_t *clip, enum_monitors_cb callback, intptr_t param)
{
	(void)clip;
	if (!callback)
		return 0;
	rect_t rects[MAXN];
	pthread_mutex_lock(&L);
	machine_refresh();
	int n = M.ndisplays;
	for (int i = 0; i < n; i++)
		rects[i] = display_rect(i);
	pthread_mutex_unlock(&L);
	for (int i = 0; i < n; i++)
		if (!callback((void *)(uintptr_t)(HMONITOR_BASE + 1 + i), dc, &rects[i], param))
			return 0;
	return 1;
}

int GetMonitorInfoW(void *monitor, monitor_info_t *info)
{
	if (!info || info->size < offsetof(monitor_info_t, device))
		return 0;
	pthread_mutex_lock(&L);
	int i = display_of(monitor);
	if (i >= 0) {
		info->monitor = info->work = display_rect(i);
		info->flags = i == 0 ? 1 : 0; /* MONITORINFOF_PRIMARY */
		if (info->size >= sizeof *info)
			u8_to_u16(M.displays[i].device, info->device, 32);
	}
	pthread_mutex_unlock(&L);
	return i >= 0;
}

/* Hotkeys registered in this process: (window, id) -> chord. */
typedef struct { void *hwnd; int id; unsigned mods, vk; } hotkey_t;
static hotkey_t hotkeys[256];
static int nhotkeys;

int RegisterHotKey(void *hwnd, int id, uint32_t modifiers, uint32_t vk)
{
	unsigned mods = modifiers & 0xF; /* without MOD_NOREPEAT */
	pthread_mutex_lock(&L);
	machine_refresh();
	bool taken = nhotkeys == 256;
	for (int i = 0; i < M.nheld; i++)
		taken |= M.held[i].mods == mods && M.held[i].vk == vk;
	for (int i = 0; i < nhotkeys; i++)
		taken |= hotkeys[i].mods == mods && hotkeys[i].vk == vk;
	if (!taken)
		hotkeys[nhotkeys++] = (hotkey_t){hwnd, id, mods, vk};
	pthread_mutex_unlock(&L);
	errno = taken ? 1409 : 0; /* ERROR_HOTKEY_ALREADY_REGISTERED, read as the last error */
	return !taken;
}

int UnregisterHotKey(void *hwnd, int id)
{
	pthread_mutex_lock(&L);
	int removed = 0;
	for (int i = 0; i < nhotkeys;)
		if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
			hotkeys[i] = hotkeys[--nhotkeys];
			removed++;
		} else
			i++;
	pthread_mutex_unlock(&L);
	errno = removed ? 0 : 1419; /* ERROR_HOTKEY_NOT_REGISTERED */
	return removed > 0;
}

int SetWindowDisplayAffinity(void *hwnd, uint32_t affinity) { (void)hwnd; (void)affinity; return 1; }

/* ================================================================ Windows: kernel32 */

static m_window *window_of_pid(uint32_t pid)
{
	machine_refresh();
	for (int i = 0; i < M.nwindows; i++)
		if (M.windows[i].pid == pid)
			return &M.windows[i];
	return NULL;
}

void *OpenProcess(uint32_t access, int inherit, uint32_t pid)
{
	(void)access; (void)inherit;
	pthread_mutex_lock(&L);
	bool known = pid && pid < 0x1000000 && window_of_pid(pid);
	pthread_mutex_unlock(&L);
	errno = known ? 0 : 87; /* ERROR_INVALID_PARAMETER */
	return known ? (void *)(uintptr_t)(PROCESS_BASE + pid) : NULL;
}

int QueryFullProcessImageNameW(void *process, uint32_t flags, uint16_t *buffer, uint32_t *size)
{
	(void)flags;
	uintptr_t v = (uintptr_t)process;
	if (v <= PROCESS_BASE || v >= PROCESS_BASE + 0x1000000 || !buffer || !size) {
		errno = 6; /* ERROR_INVALID_HANDLE */
		return 0;
	}
	pthread_mutex_lock(&L);
	m_window *w = window_of_pid((uint32_t)(v - PROCESS_BASE));
	uint16_t path[1024];
	size_t len = w ? u8_to_u16(w->exe, path, 1024) : 0;
	pthread_mutex_unlock(&L);
	if (!w) {
		errno = 87; /* the process has ended */
		return 0;
	}
	if (len + 1 > *size) {
		errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
		return 0;
	}
	memcpy(buffer, path, (len + 1) * sizeof *path);
	*size = (uint32_t)len;
	errno = 0;
	return 1;
}

int CloseHandle(void *handle)
{
	uintptr_t v = (uintptr_t)handle;
	int ok = v > PROCESS_BASE && v < PROCESS_BASE + 0x1000000;
	errno = ok ? 0 : 6;
	return ok;
}

int SetDllDirectoryW(const uint16_t *path)
{
	char p[PATH_MAX];
	struct stat st;
	if (!path) {
		errno = 0;
		return 1;
	}
	u16_to_u8(path, p, sizeof p);
	int ok = stat(p, &st) == 0 && S_ISDIR(st.st_mode);
	errno = ok ? 0 : 3; /* ERROR_PATH_NOT_FOUND */
	return ok;
}

void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags)
{
	(void)file; (void)flags;
	char p[PATH_MAX] = "";
	struct stat st;
	if (path)
		u16_to_u8(path, p, sizeof p);
	int ok = p[0] && stat(p, &st) == 0 && S_ISREG(st.st_mode);
	errno = ok ? 0 : 126; /* ERROR_MOD_NOT_FOUND */
	return ok ? MODULE_HANDLE : NULL;
}

/* ================================================================ Windows: ole32 */

static _Thread_local int com_count;
static _Thread_local uint32_t com_model;

int32_t CoInitializeEx(void *reserved, uint32_t model)
{
	(void)reserved;
	model &= 0x2; /* COINIT_APARTMENTTHREADED, else multithreaded */
	if (com_count > 0 && model != com_model)
		return (int32_t)0x80010106; /* RPC_E_CHANGED_MODE */
	com_model = model;
	return com_count++ == 0 ? 0 : 1; /* S_OK, then S_FALSE */
}

void CoUninitialize(void)
{
	if (com_count > 0)
		com_count--;
}
