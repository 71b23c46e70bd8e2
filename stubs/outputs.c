/* Stand-in for OBS Studio 30 (libobs): encoder types, encoders, services and outputs.
 * It encodes nothing. An flv_output writes a real FLV file whose video tags carry a text that
 * describes the frame (padded to the encoder's bitrate); an rtmp_output sends one line naming the
 * stream path and key and then the same FLV stream over a plain TCP connection (no RTMP
 * handshake, no TLS for rtmps). Signals are raised from a worker thread per output, never while a
 * stand-in lock is held. */
#define _GNU_SOURCE
#include "standin.h"

#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <sys/types.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/* Exported by core.c (declared here as in ObsNative.cs). */
void *obs_data_create(void);
void obs_data_release(void *data);
void obs_data_set_string(void *data, const char *name, const char *value);
void obs_data_set_int(void *data, const char *name, long long value);
void obs_data_set_bool(void *data, const char *name, bool value);

/* Output stop codes, as libobs defines them. */
#define OUTPUT_SUCCESS 0
#define OUTPUT_CONNECT_FAILED -2
#define OUTPUT_DISCONNECTED -5
#define OUTPUT_NO_SPACE -7

/* One lock for all encoder, service and output state. Waits use per-output condition
 * variables on it. It is never held while calling into core.c or raising a signal. */
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

/* ---------------------------------------------------------------- encoder types */

struct encoder_type {
	const char *id;
	const char *codec;
	const char *module;
	bool video;
	bool needs_nvenc;
};

static const struct encoder_type encoder_types[] = {
	{"ffmpeg_aac", "aac", "obs-ffmpeg", false, false},
	{"jim_nvenc", "h264", "obs-ffmpeg", true, true},
	{"obs_x264", "h264", "obs-x264", true, false},
};
#define ENCODER_TYPE_COUNT (sizeof(encoder_types) / sizeof(encoder_types[0]))

static bool encoder_type_available(const struct encoder_type *type)
{
	if (!standin_module_loaded(type->module))
		return false;
	if (type->needs_nvenc && !standin_machine_nvenc())
		return false;
	return true;
}

static const struct encoder_type *find_encoder_type(const char *id)
{
	if (!id)
		return NULL;
	for (size_t i = 0; i < ENCODER_TYPE_COUNT; i++)
		if (strcmp(encoder_types[i].id, id) == 0)
			return encoder_type_available(&encoder_types[i]) ? &encoder_types[i] : NULL;
	return NULL;
}

EXPORT bool obs_enum_encoder_types(size_t idx, const char **id)
{
	size_t n = 0;
	for (size_t i = 0; i < ENCODER_TYPE_COUNT; i++) {
		if (!encoder_type_available(&encoder_types[i]))
			continue;
		if (n == idx) {
			if (id)
				*id = encoder_types[i].id;
			return true;
		}
		n++;
	}
	return false;
}

EXPORT const char *obs_get_encoder_codec(const char *id)
{
	const struct encoder_type *type = find_encoder_type(id);
	return type ? type->codec : NULL;
}

EXPORT void *obs_encoder_defaults(const char *id)
{
	const struct encoder_type *type = find_encoder_type(id);
	if (!type)
		return NULL;
	void *data = obs_data_create();
	if (!data)
		return NULL;
	if (strcmp(type->id, "ffmpeg_aac") == 0) {
		obs_data_set_int(data, "bitrate", 128);
	} else if (strcmp(type->id, "obs_x264") == 0) {
		obs_data_set_int(data, "bitrate", 2500);
		obs_data_set_string(data, "rate_control", "CBR");
		obs_data_set_int(data, "keyint_sec", 0);
		obs_data_set_string(data, "preset", "veryfast");
		obs_data_set_string(data, "profile", "");
		obs_data_set_string(data, "tune", "");
		obs_data_set_bool(data, "use_bufsize", false);
	} else {
		obs_data_set_int(data, "bitrate", 2500);
		obs_data_set_string(data, "rate_control", "CBR");
		obs_data_set_int(data, "keyint_sec", 0);
		obs_data_set_string(data, "preset2", "p5");
		obs_data_set_string(data, "tune", "hq");
		obs_data_set_string(data, "multipass", "qres");
		obs_data_set_string(data, "profile", "high");
		obs_data_set_bool(data, "lookahead", false);
		obs_data_set_bool(data, "psycho_aq", true);
		obs_data_set_int(data, "bf", 2);
	}
	return data;
}

/* ---------------------------------------------------------------- encoders */

struct encoder {
	const struct encoder_type *type;
	char *name;
	long long bitrate; /* kbps */
	void *video;
	void *audio;
	int refs; /* under g_lock */
};

static char *dup_or_empty(const char *text)
{
	return strdup(text ? text : "");
}

static struct encoder *encoder_create(const char *id, const char *name, void *settings, bool video)
{
	const struct encoder_type *type = find_encoder_type(id);
	if (!type || type->video != video)
		return NULL;
	struct encoder *enc = calloc(1, sizeof(*enc));
	if (!enc)
		return NULL;
	enc->type = type;
	enc->name = dup_or_empty(name);
	long long def = video ? 2500 : 128;
	enc->bitrate = settings ? standin_data_int(settings, "bitrate", def) : def;
	if (enc->bitrate <= 0)
		enc->bitrate = def;
	enc->refs = 1;
	return enc;
}

EXPORT void *obs_video_encoder_create(const char *id, const char *name, void *settings, void *hotkey_data)
{
	(void)hotkey_data;
	return encoder_create(id, name, settings, true);
}

EXPORT void *obs_audio_encoder_create(const char *id, const char *name, void *settings, size_t mixer_idx,
				      void *hotkey_data)
{
	(void)mixer_idx;
	(void)hotkey_data;
	return encoder_create(id, name, settings, false);
}

/* Caller holds g_lock. */
static void encoder_unref_locked(struct encoder *enc)
{
	if (enc && --enc->refs == 0) {
		free(enc->name);
		free(enc);
	}
}

EXPORT void obs_encoder_release(void *encoder)
{
	if (!encoder)
		return;
	pthread_mutex_lock(&g_lock);
	encoder_unref_locked(encoder);
	pthread_mutex_unlock(&g_lock);
}

EXPORT void obs_encoder_set_video(void *encoder, void *video)
{
	if (!encoder)
		return;
	pthread_mutex_lock(&g_lock);
	((struct encoder *)encoder)->video = video;
	pthread_mutex_unlock(&g_lock);
}

EXPORT void obs_encoder_set_audio(void *encoder, void *audio)
{
	if (!encoder)
		return;
	pthread_mutex_lock(&g_lock);
	((struct encoder *)encoder)->audio = audio;
	pthread_mutex_unlock(&g_lock);
}

/* ---------------------------------------------------------------- services */

struct service {
	char *name;
	char *server;
	char *key;
};

EXPORT void *obs_service_create_private(const char *id, const char *name, void *settings)
{
	if (!id || strcmp(id, "rtmp_custom") != 0 || !standin_module_loaded("rtmp-services"))
		return NULL;
	struct service *svc = calloc(1, sizeof(*svc));
	if (!svc)
		return NULL;
	svc->name = dup_or_empty(name);
	svc->server = dup_or_empty(settings ? standin_data_string(settings, "server") : NULL);
	svc->key = dup_or_empty(settings ? standin_data_string(settings, "key") : NULL);
	return svc;
}

EXPORT void obs_service_release(void *service)
{
	struct service *svc = service;
	if (!svc)
		return;
	free(svc->name);
	free(svc->server);
	free(svc->key);
	free(svc);
}

/* ---------------------------------------------------------------- outputs */

enum output_kind { OUTPUT_FLV, OUTPUT_RTMP };

struct output {
	enum output_kind kind;
	char *name;
	char *path;   /* flv_output */
	char *server; /* rtmp_output, copied from the service */
	char *key;
	int retry_count;
	int retry_sec;
	void *signals;
	struct encoder *venc; /* referenced */
	struct encoder *aenc; /* referenced */

	/* All below under g_lock. */
	pthread_cond_t cond;
	pthread_t thread;
	bool thread_valid;    /* a worker exists that has not been joined */
	bool running;         /* the worker has not yet finished (its "stop" not yet raised) */
	bool active;
	bool stop_requested;  /* graceful or forced */
	uint64_t total_bytes;
	int total_frames;
	int dropped_frames;

	/* Owned by the worker while it runs. */
	FILE *file;
	struct encoder *run_venc;
	struct encoder *run_aenc;
};

EXPORT void *obs_output_create(const char *id, const char *name, void *settings, void *hotkey_data)
{
	(void)hotkey_data;
	if (!id || !standin_module_loaded("obs-outputs"))
		return NULL;
	enum output_kind kind;
	if (strcmp(id, "flv_output") == 0)
		kind = OUTPUT_FLV;
	else if (strcmp(id, "rtmp_output") == 0)
		kind = OUTPUT_RTMP;
	else
		return NULL;
	struct output *out = calloc(1, sizeof(*out));
	if (!out)
		return NULL;
	out->kind = kind;
	out->name = dup_or_empty(name);
	const char *path = (kind == OUTPUT_FLV && settings) ? standin_data_string(settings, "path") : NULL;
	out->path = path ? strdup(path) : NULL;
	out->retry_count = 20;
	out->retry_sec = 2;
	out->signals = standin_signal_handler_create();
	pthread_condattr_t attr;
	pthread_condattr_init(&attr);
	pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
	pthread_cond_init(&out->cond, &attr);
	pthread_condattr_destroy(&attr);
	return out;
}

EXPORT void *obs_output_get_signal_handler(void *output)
{
	struct output *out = output;
	return out ? out->signals : NULL;
}

EXPORT void obs_output_set_video_encoder(void *output, void *encoder)
{
	struct output *out = output;
	struct encoder *enc = encoder;
	if (!out)
		return;
	if (enc && !enc->type->video)
		return;
	pthread_mutex_lock(&g_lock);
	if (enc)
		enc->refs++;
	encoder_unref_locked(out->venc);
	out->venc = enc;
	pthread_mutex_unlock(&g_lock);
}

EXPORT void obs_output_set_audio_encoder(void *output, void *encoder, size_t idx)
{
	struct output *out = output;
	struct encoder *enc = encoder;
	if (!out || idx != 0)
		return;
	if (enc && enc->type->video)
		return;
	pthread_mutex_lock(&g_lock);
	if (enc)
		enc->refs++;
	encoder_unref_locked(out->aenc);
	out->aenc = enc;
	pthread_mutex_unlock(&g_lock);
}

EXPORT void obs_output_set_service(void *output, void *service)
{
	struct output *out = output;
	struct service *svc = service;
	if (!out)
		return;
	pthread_mutex_lock(&g_lock);
	free(out->server);
	free(out->key);
	out->server = svc ? strdup(svc->server) : NULL;
	out->key = svc ? strdup(svc->key) : NULL;
	pthread_mutex_unlock(&g_lock);
}

EXPORT void obs_output_set_reconnect_settings(void *output, int retry_count, int retry_sec)
{
	struct output *out = output;
	if (!out)
		return;
	pthread_mutex_lock(&g_lock);
	out->retry_count = retry_count < 0 ? 0 : retry_count;
	out->retry_sec = retry_sec < 0 ? 0 : retry_sec;
	pthread_mutex_unlock(&g_lock);
}

/* ---------------------------------------------------------------- signals */

static void emit_code(struct output *out, const char *signal, long long code, bool with_code)
{
	void *cd = standin_calldata_create();
	if (with_code)
		standin_calldata_set_int(cd, "code", code);
	standin_signal_emit(out->signals, signal, cd);
	standin_calldata_destroy(cd);
}

/* ---------------------------------------------------------------- time */

static double now_sec(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (double)ts.tv_sec + ts.tv_nsec / 1e9;
}

/* Waits on the output's condition until `until` (monotonic seconds) or a stop request. Caller
 * holds g_lock. Returns true when a stop was requested. */
static bool wait_until_locked(struct output *out, double until)
{
	while (!out->stop_requested) {
		double now = now_sec();
		if (now >= until)
			break;
		struct timespec ts;
		ts.tv_sec = (time_t)until;
		ts.tv_nsec = (long)((until - (double)ts.tv_sec) * 1e9);
		if (ts.tv_nsec >= 1000000000L) {
			ts.tv_sec++;
			ts.tv_nsec -= 1000000000L;
		}
		pthread_cond_timedwait(&out->cond, &g_lock, &ts);
	}
	return out->stop_requested;
}

static bool stop_requested(struct output *out)
{
	pthread_mutex_lock(&g_lock);
	bool stop = out->stop_requested;
	pthread_mutex_unlock(&g_lock);
	return stop;
}

/* ---------------------------------------------------------------- FLV writing */

struct buf {
	unsigned char *data;
	size_t len;
	size_t cap;
};

static void buf_reserve(struct buf *b, size_t more)
{
	if (b->len + more <= b->cap)
		return;
	size_t cap = b->cap ? b->cap : 256;
	while (cap < b->len + more)
		cap *= 2;
	unsigned char *data = realloc(b->data, cap);
	if (!data)
		abort();
	b->data = data;
	b->cap = cap;
}

static void buf_put(struct buf *b, const void *data, size_t len)
{
	buf_reserve(b, len);
	memcpy(b->data + b->len, data, len);
	b->len += len;
}

static void buf_u8(struct buf *b, unsigned v)
{
	unsigned char c = (unsigned char)v;
	buf_put(b, &c, 1);
}

static void buf_be(struct buf *b, uint32_t v, int bytes)
{
	for (int i = bytes - 1; i >= 0; i--)
		buf_u8(b, (v >> (8 * i)) & 0xff);
}

static void buf_amf_string_raw(struct buf *b, const char *s)
{
	size_t len = strlen(s);
	buf_be(b, (uint32_t)len, 2);
	buf_put(b, s, len);
}

static void buf_amf_number(struct buf *b, const char *name, double value)
{
	buf_amf_string_raw(b, name);
	buf_u8(b, 0x00);
	uint64_t bits;
	memcpy(&bits, &value, sizeof(bits));
	for (int i = 7; i >= 0; i--)
		buf_u8(b, (bits >> (8 * i)) & 0xff);
}

static void buf_amf_bool(struct buf *b, const char *name, bool value)
{
	buf_amf_string_raw(b, name);
	buf_u8(b, 0x01);
	buf_u8(b, value ? 1 : 0);
}

static void buf_amf_text(struct buf *b, const char *name, const char *value)
{
	buf_amf_string_raw(b, name);
	buf_u8(b, 0x02);
	buf_amf_string_raw(b, value);
}

/* Starts a tag: type, 24-bit size (patched later), timestamp, stream id. Returns its offset. */
static size_t tag_begin(struct buf *b, unsigned type, uint32_t timestamp_ms)
{
	size_t start = b->len;
	buf_u8(b, type);
	buf_be(b, 0, 3);
	buf_be(b, timestamp_ms & 0xffffff, 3);
	buf_u8(b, (timestamp_ms >> 24) & 0xff);
	buf_be(b, 0, 3);
	return start;
}

static void tag_end(struct buf *b, size_t start)
{
	uint32_t size = (uint32_t)(b->len - start - 11);
	b->data[start + 1] = (size >> 16) & 0xff;
	b->data[start + 2] = (size >> 8) & 0xff;
	b->data[start + 3] = size & 0xff;
	buf_be(b, size + 11, 4); /* previous tag size */
}

static void flv_header(struct buf *b, uint32_t width, uint32_t height, double fps, long long vkbps,
		       long long akbps, bool audio)
{
	static const unsigned char header[] = {'F', 'L', 'V', 0x01, 0x05, 0, 0, 0, 9, 0, 0, 0, 0};
	buf_put(b, header, sizeof(header));
	if (!audio)
		b->data[b->len - 9] = 0x01;

	size_t tag = tag_begin(b, 18, 0);
	buf_u8(b, 0x02);
	buf_amf_string_raw(b, "onMetaData");
	buf_u8(b, 0x08);
	buf_be(b, audio ? 13 : 8, 4);
	buf_amf_number(b, "duration", 0);
	buf_amf_number(b, "width", width);
	buf_amf_number(b, "height", height);
	buf_amf_number(b, "videodatarate", (double)vkbps);
	buf_amf_number(b, "framerate", fps);
	buf_amf_number(b, "videocodecid", 7);
	if (audio) {
		buf_amf_number(b, "audiodatarate", (double)akbps);
		buf_amf_number(b, "audiosamplerate", 48000);
		buf_amf_number(b, "audiosamplesize", 16);
		buf_amf_bool(b, "stereo", true);
		buf_amf_number(b, "audiocodecid", 10);
	}
	buf_amf_text(b, "encoder", "BrinoZo stand-in (no encoding)");
	buf_amf_number(b, "filesize", 0);
	buf_be(b, 0x000009, 3);
	tag_end(b, tag);

	if (audio) {
		/* AAC sequence header: AAC LC, 48 kHz, stereo. */
		tag = tag_begin(b, 8, 0);
		buf_u8(b, 0xAF);
		buf_u8(b, 0x00);
		buf_u8(b, 0x11);
		buf_u8(b, 0x90);
		tag_end(b, tag);
	}
}

static void flv_video_tag(struct buf *b, uint32_t ts, bool keyframe, const char *text, size_t text_len,
			  size_t payload)
{
	size_t tag = tag_begin(b, 9, ts);
	buf_u8(b, keyframe ? 0x17 : 0x27);
	buf_u8(b, 0x01);
	buf_be(b, 0, 3);
	if (payload < text_len)
		payload = text_len;
	buf_reserve(b, payload);
	memcpy(b->data + b->len, text, text_len);
	memset(b->data + b->len + text_len, ' ', payload - text_len);
	b->len += payload;
	tag_end(b, tag);
}

static void flv_audio_tag(struct buf *b, uint32_t ts, size_t payload)
{
	size_t tag = tag_begin(b, 8, ts);
	buf_u8(b, 0xAF);
	buf_u8(b, 0x01);
	buf_reserve(b, payload);
	memset(b->data + b->len, 0, payload);
	b->len += payload;
	tag_end(b, tag);
}

/* ---------------------------------------------------------------- RTMP over TCP */

struct rtmp_target {
	char host[256];
	char port[8];
	char path[1024];
};

static bool parse_server(const char *url, struct rtmp_target *t)
{
	const char *rest;
	int port;
	if (!url)
		return false;
	if (strncasecmp(url, "rtmp://", 7) == 0) {
		rest = url + 7;
		port = 1935;
	} else if (strncasecmp(url, "rtmps://", 8) == 0) {
		rest = url + 8;
		port = 443;
	} else {
		return false;
	}
	const char *slash = strchr(rest, '/');
	const char *end = slash ? slash : rest + strlen(rest);
	const char *host = rest, *host_end;
	const char *port_text = NULL;
	/* user info is not expected; skip it if present */
	const char *at = memchr(rest, '@', (size_t)(end - rest));
	if (at)
		host = at + 1;
	if (*host == '[') {
		host_end = memchr(host, ']', (size_t)(end - host));
		if (!host_end)
			return false;
		host++;
		if (host_end + 1 < end && host_end[1] == ':')
			port_text = host_end + 2;
	} else {
		const char *colon = memchr(host, ':', (size_t)(end - host));
		host_end = colon ? colon : end;
		if (colon)
			port_text = colon + 1;
	}
	size_t host_len = (size_t)(host_end - host);
	if (host_len == 0 || host_len >= sizeof(t->host))
		return false;
	memcpy(t->host, host, host_len);
	t->host[host_len] = 0;
	if (port_text && port_text < end) {
		char *stop;
		long p = strtol(port_text, &stop, 10);
		if (stop != end || p <= 0 || p > 65535)
			return false;
		port = (int)p;
	}
	snprintf(t->port, sizeof(t->port), "%d", port);
	snprintf(t->path, sizeof(t->path), "%s", slash ? slash : "/");
	return true;
}

/* Connects without blocking a stop request for long. Returns the socket or -1. */
static int tcp_connect(struct output *out, const struct rtmp_target *t)
{
	struct addrinfo hints, *list = NULL;
	memset(&hints, 0, sizeof(hints));
	hints.ai_family = AF_UNSPEC;
	hints.ai_socktype = SOCK_STREAM;
	if (getaddrinfo(t->host, t->port, &hints, &list) != 0)
		return -1;
	int result = -1;
	for (struct addrinfo *ai = list; ai && result < 0; ai = ai->ai_next) {
		int fd = socket(ai->ai_family, ai->ai_socktype | SOCK_CLOEXEC, ai->ai_protocol);
		if (fd < 0)
			continue;
		int flags = fcntl(fd, F_GETFL, 0);
		fcntl(fd, F_SETFL, flags | O_NONBLOCK);
		int rc = connect(fd, ai->ai_addr, ai->ai_addrlen);
		if (rc != 0 && errno == EINPROGRESS) {
			double deadline = now_sec() + 10.0;
			rc = -1;
			while (!stop_requested(out) && now_sec() < deadline) {
				struct pollfd pfd = {fd, POLLOUT, 0};
				int n = poll(&pfd, 1, 100);
				if (n > 0) {
					int err = 0;
					socklen_t len = sizeof(err);
					getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &len);
					rc = err == 0 ? 0 : -1;
					break;
				}
				if (n < 0 && errno != EINTR)
					break;
			}
		}
		if (rc == 0) {
			fcntl(fd, F_SETFL, flags & ~O_NONBLOCK);
			struct timeval tv = {0, 200000};
			setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof(tv));
			result = fd;
		} else {
			close(fd);
		}
	}
	freeaddrinfo(list);
	return result;
}

/* Sends everything, retrying on a send timeout until a stop is requested. */
static bool send_all(struct output *out, int fd, const unsigned char *data, size_t len)
{
	while (len > 0) {
		ssize_t n = send(fd, data, len, MSG_NOSIGNAL);
		if (n > 0) {
			data += n;
			len -= (size_t)n;
			continue;
		}
		if (n < 0 && (errno == EAGAIN || errno == EWOULDBLOCK || errno == EINTR)) {
			if (stop_requested(out))
				return false;
			continue;
		}
		return false;
	}
	return true;
}

/* Whether the peer closed the connection; anything it sent is read and discarded. */
static bool peer_closed(int fd)
{
	unsigned char scratch[4096];
	for (;;) {
		ssize_t n = recv(fd, scratch, sizeof(scratch), MSG_DONTWAIT);
		if (n > 0)
			continue;
		if (n == 0)
			return true;
		return !(errno == EAGAIN || errno == EWOULDBLOCK || errno == EINTR);
	}
}

/* ---------------------------------------------------------------- the worker */

struct stream {
	struct output *out;
	int fd;              /* rtmp */
	double base;         /* monotonic time of this stream's frame 0 */
	long long frame;     /* frame index in this stream */
	long long audio;     /* audio frame index in this stream */
	struct buf b;
	char *text;
	size_t text_cap;
};

/* Writes one chunk to the file or socket. Returns false on failure (errno-like code in *code). */
static bool stream_write(struct stream *s, int *code)
{
	struct output *out = s->out;
	bool ok;
	if (out->kind == OUTPUT_FLV) {
		ok = fwrite(s->b.data, 1, s->b.len, out->file) == s->b.len && fflush(out->file) == 0;
		if (!ok)
			*code = OUTPUT_NO_SPACE;
	} else {
		ok = !peer_closed(s->fd) && send_all(out, s->fd, s->b.data, s->b.len);
		if (!ok)
			*code = OUTPUT_DISCONNECTED;
	}
	if (ok) {
		pthread_mutex_lock(&g_lock);
		out->total_bytes += s->b.len;
		pthread_mutex_unlock(&g_lock);
	}
	s->b.len = 0;
	return ok;
}

static void snapshot(struct output *out, void **video, long long *vkbps, long long *akbps, bool *audio)
{
	pthread_mutex_lock(&g_lock);
	*video = out->run_venc->video;
	*vkbps = out->run_venc->bitrate;
	*audio = out->run_aenc != NULL;
	*akbps = out->run_aenc ? out->run_aenc->bitrate : 0;
	pthread_mutex_unlock(&g_lock);
}

static double output_fps(void)
{
	double fps = standin_video_fps();
	return fps > 0 ? fps : 30.0;
}

/* Writes the stream's beginning (RTMP line, FLV header, metadata). */
static bool stream_begin(struct stream *s, int *code)
{
	struct output *out = s->out;
	void *video;
	long long vkbps, akbps;
	bool audio;
	uint32_t w = 0, h = 0;
	snapshot(out, &video, &vkbps, &akbps, &audio);
	if (video)
		standin_video_size(video, &w, &h);
	if (out->kind == OUTPUT_RTMP) {
		struct rtmp_target t;
		pthread_mutex_lock(&g_lock);
		parse_server(out->server, &t);
		char *line = NULL;
		int n = asprintf(&line, "BRINOZO-STANDIN-RTMP %s %s\n", t.path, out->key ? out->key : "");
		pthread_mutex_unlock(&g_lock);
		if (n > 0)
			buf_put(&s->b, line, (size_t)n);
		free(line);
	}
	flv_header(&s->b, w, h, output_fps(), vkbps, akbps, audio);
	s->base = now_sec();
	s->frame = 0;
	s->audio = 0;
	return stream_write(s, code);
}

/* Writes frame s->frame (video tag and the audio tags up to its time). */
static bool stream_frame(struct stream *s, double fps, int *code)
{
	struct output *out = s->out;
	void *video;
	long long vkbps, akbps;
	bool audio;
	snapshot(out, &video, &vkbps, &akbps, &audio);

	if (!s->text) {
		s->text_cap = 4096;
		s->text = malloc(s->text_cap);
	}
	size_t len = video ? standin_video_describe(video, s->text, s->text_cap) : 0;
	if (len >= s->text_cap) {
		s->text_cap = len + 1;
		s->text = realloc(s->text, s->text_cap);
		len = standin_video_describe(video, s->text, s->text_cap);
		if (len >= s->text_cap)
			len = s->text_cap - 1;
	}

	uint32_t ts = (uint32_t)((double)s->frame * 1000.0 / fps);
	long long frames_per_key = (long long)(2.0 * fps + 0.5);
	if (frames_per_key < 1)
		frames_per_key = 1;
	bool key = s->frame % frames_per_key == 0;
	size_t payload = (size_t)((double)vkbps * 1000.0 / 8.0 / fps);
	flv_video_tag(&s->b, ts, key, s->text, len, payload);

	if (audio) {
		/* one AAC frame (1024 samples at 48 kHz, about 21.3 ms) per tag, up to this frame's time */
		size_t apayload = (size_t)((double)akbps * 1000.0 / 8.0 * 1024.0 / 48000.0);
		if (apayload < 8)
			apayload = 8;
		for (;;) {
			uint32_t ats = (uint32_t)((double)s->audio * 1024.0 * 1000.0 / 48000.0);
			if (ats > ts)
				break;
			flv_audio_tag(&s->b, ats, apayload);
			s->audio++;
		}
	}
	if (!stream_write(s, code))
		return false;
	pthread_mutex_lock(&g_lock);
	out->total_frames++;
	pthread_mutex_unlock(&g_lock);
	s->frame++;
	return true;
}

/* Reconnect after a dropped connection. Returns true when connected again (stream restarted). */
static bool reconnect(struct stream *s, bool *stopped)
{
	struct output *out = s->out;
	struct rtmp_target t;
	pthread_mutex_lock(&g_lock);
	int retries = out->retry_count, delay = out->retry_sec;
	bool parsed = parse_server(out->server, &t);
	pthread_mutex_unlock(&g_lock);

	emit_code(out, "reconnect", 0, false);
	for (int attempt = 0; attempt < retries && parsed; attempt++) {
		pthread_mutex_lock(&g_lock);
		*stopped = wait_until_locked(out, now_sec() + delay);
		pthread_mutex_unlock(&g_lock);
		if (*stopped)
			return false;
		int fd = tcp_connect(out, &t);
		if (fd < 0) {
			if (stop_requested(out)) {
				*stopped = true;
				return false;
			}
			continue;
		}
		s->fd = fd;
		int code = 0;
		if (!stream_begin(s, &code)) {
			close(s->fd);
			s->fd = -1;
			if (stop_requested(out)) {
				*stopped = true;
				return false;
			}
			continue;
		}
		emit_code(out, "reconnect_success", 0, false);
		return true;
	}
	*stopped = stop_requested(out);
	return false;
}

static void *output_worker(void *param)
{
	struct output *out = param;
	struct stream s;
	memset(&s, 0, sizeof(s));
	s.out = out;
	s.fd = -1;
	long long code = OUTPUT_SUCCESS;
	int wcode = 0;

	if (out->kind == OUTPUT_RTMP) {
		struct rtmp_target t;
		pthread_mutex_lock(&g_lock);
		bool parsed = parse_server(out->server, &t);
		pthread_mutex_unlock(&g_lock);
		s.fd = parsed ? tcp_connect(out, &t) : -1;
		if (s.fd < 0) {
			code = stop_requested(out) ? OUTPUT_SUCCESS : OUTPUT_CONNECT_FAILED;
			goto finish;
		}
		if (!stream_begin(&s, &wcode)) {
			code = stop_requested(out) ? OUTPUT_SUCCESS : OUTPUT_CONNECT_FAILED;
			goto finish;
		}
		pthread_mutex_lock(&g_lock);
		bool stop = out->stop_requested;
		if (!stop)
			out->active = true;
		pthread_mutex_unlock(&g_lock);
		if (stop)
			goto finish;
	} else {
		if (!stream_begin(&s, &wcode)) {
			code = wcode;
			goto finish;
		}
	}
	emit_code(out, "start", 0, false);

	for (;;) {
		double fps = output_fps();
		double due = s.base + (double)s.frame / fps;
		pthread_mutex_lock(&g_lock);
		bool stop = wait_until_locked(out, due);
		pthread_mutex_unlock(&g_lock);
		if (stop)
			break;
		/* more than a second behind (a stalled send or a paused process): skip ahead */
		double late = now_sec() - due;
		if (late > 1.0) {
			long long skip = (long long)(late * fps);
			s.frame += skip;
			pthread_mutex_lock(&g_lock);
			out->dropped_frames += (int)skip;
			pthread_mutex_unlock(&g_lock);
		}
		if (stream_frame(&s, fps, &wcode))
			continue;
		if (stop_requested(out))
			break;
		pthread_mutex_lock(&g_lock);
		out->dropped_frames++;
		pthread_mutex_unlock(&g_lock);
		if (out->kind == OUTPUT_FLV) {
			code = wcode;
			break;
		}
		close(s.fd);
		s.fd = -1;
		bool stopped = false;
		if (!reconnect(&s, &stopped)) {
			code = stopped ? OUTPUT_SUCCESS : OUTPUT_DISCONNECTED;
			break;
		}
	}

finish:
	if (s.fd >= 0) {
		shutdown(s.fd, SHUT_RDWR);
		close(s.fd);
	}
	if (out->file) {
		fclose(out->file);
		out->file = NULL;
	}
	free(s.b.data);
	free(s.text);
	pthread_mutex_lock(&g_lock);
	encoder_unref_locked(out->run_venc);
	encoder_unref_locked(out->run_aenc);
	out->run_venc = out->run_aenc = NULL;
	out->active = false;
	out->running = false;
	pthread_cond_broadcast(&out->cond);
	pthread_mutex_unlock(&g_lock);
	emit_code(out, "stop", code, true);
	return NULL;
}

/* Joins a finished or stopping worker. Caller does not hold g_lock. */
static void join_worker(struct output *out)
{
	pthread_mutex_lock(&g_lock);
	bool valid = out->thread_valid;
	pthread_t thread = out->thread;
	if (valid && pthread_equal(thread, pthread_self()))
		valid = false; /* called from the worker's own signal: cannot join itself */
	else
		out->thread_valid = false;
	pthread_mutex_unlock(&g_lock);
	if (valid)
		pthread_join(thread, NULL);
}

EXPORT bool obs_output_start(void *output)
{
	struct output *out = output;
	if (!out)
		return false;
	pthread_mutex_lock(&g_lock);
	bool busy = out->running;
	pthread_mutex_unlock(&g_lock);
	if (busy)
		return false;
	join_worker(out); /* a previous run that has ended */

	pthread_mutex_lock(&g_lock);
	if (out->running || out->thread_valid || !out->venc || !out->venc->video) {
		pthread_mutex_unlock(&g_lock);
		return false;
	}
	if (out->kind == OUTPUT_RTMP) {
		struct rtmp_target t;
		if (!out->server || !parse_server(out->server, &t)) {
			pthread_mutex_unlock(&g_lock);
			return false;
		}
	} else {
		if (!out->path || !*out->path) {
			pthread_mutex_unlock(&g_lock);
			return false;
		}
		out->file = fopen(out->path, "wb");
		if (!out->file) {
			pthread_mutex_unlock(&g_lock);
			return false;
		}
	}
	out->run_venc = out->venc;
	out->run_venc->refs++;
	out->run_aenc = out->aenc;
	if (out->run_aenc)
		out->run_aenc->refs++;
	out->stop_requested = false;
	out->total_bytes = 0;
	out->total_frames = 0;
	out->dropped_frames = 0;
	out->running = true;
	out->active = out->kind == OUTPUT_FLV;
	pthread_attr_t attr;
	pthread_attr_init(&attr);
	int rc = pthread_create(&out->thread, &attr, output_worker, out);
	pthread_attr_destroy(&attr);
	if (rc != 0) {
		if (out->file) {
			fclose(out->file);
			out->file = NULL;
		}
		encoder_unref_locked(out->run_venc);
		encoder_unref_locked(out->run_aenc);
		out->run_venc = out->run_aenc = NULL;
		out->running = out->active = false;
		pthread_mutex_unlock(&g_lock);
		return false;
	}
	out->thread_valid = true;
	pthread_mutex_unlock(&g_lock);
	return true;
}

EXPORT void obs_output_stop(void *output)
{
	struct output *out = output;
	if (!out)
		return;
	pthread_mutex_lock(&g_lock);
	if (out->running) {
		out->stop_requested = true;
		pthread_cond_broadcast(&out->cond);
	}
	pthread_mutex_unlock(&g_lock);
}

EXPORT void obs_output_force_stop(void *output)
{
	struct output *out = output;
	if (!out)
		return;
	pthread_mutex_lock(&g_lock);
	if (out->running) {
		out->stop_requested = true;
		pthread_cond_broadcast(&out->cond);
	}
	pthread_mutex_unlock(&g_lock);
	join_worker(out);
}

EXPORT void obs_output_release(void *output)
{
	struct output *out = output;
	if (!out)
		return;
	obs_output_force_stop(out);
	join_worker(out);
	pthread_mutex_lock(&g_lock);
	encoder_unref_locked(out->venc);
	encoder_unref_locked(out->aenc);
	out->venc = out->aenc = NULL;
	pthread_mutex_unlock(&g_lock);
	if (out->signals)
		standin_signal_handler_destroy(out->signals);
	pthread_cond_destroy(&out->cond);
	free(out->name);
	free(out->path);
	free(out->server);
	free(out->key);
	free(out);
}

EXPORT bool obs_output_active(void *output)
{
	struct output *out = output;
	if (!out)
		return false;
	pthread_mutex_lock(&g_lock);
	bool active = out->active;
	pthread_mutex_unlock(&g_lock);
	return active;
}

EXPORT uint64_t obs_output_get_total_bytes(void *output)
{
	struct output *out = output;
	if (!out)
		return 0;
	pthread_mutex_lock(&g_lock);
	uint64_t bytes = out->total_bytes;
	pthread_mutex_unlock(&g_lock);
	return bytes;
}

EXPORT int obs_output_get_frames_dropped(void *output)
{
	struct output *out = output;
	if (!out)
		return 0;
	pthread_mutex_lock(&g_lock);
	int dropped = out->dropped_frames;
	pthread_mutex_unlock(&g_lock);
	return dropped;
}

EXPORT int obs_output_get_total_frames(void *output)
{
	struct output *out = output;
	if (!out)
		return 0;
	pthread_mutex_lock(&g_lock);
	int frames = out->total_frames;
	pthread_mutex_unlock(&g_lock);
	return frames;
}

static void output_size(struct output *out, uint32_t *width, uint32_t *height)
{
	*width = *height = 0;
	pthread_mutex_lock(&g_lock);
	void *video = out->venc ? out->venc->video : NULL;
	pthread_mutex_unlock(&g_lock);
	if (video)
		standin_video_size(video, width, height);
}

EXPORT uint32_t obs_output_get_width(void *output)
{
	uint32_t w, h;
	if (!output)
		return 0;
	output_size(output, &w, &h);
	return w;
}

EXPORT uint32_t obs_output_get_height(void *output)
{
	uint32_t w, h;
	if (!output)
		return 0;
	output_size(output, &w, &h);
	return h;
}
