/*
 * Stand-in for libdatachannel (same C ABI as its rtc.h, v0.22/v0.23 on x64), exporting only the
 * rtc* functions CyreMex's DataChannelInterop declares. It exists so the WHEP/HTTP path can be
 * exercised where no registry serves the real library.
 *
 * What it does: hands out peer connection and track ids from one counter starting at 1; builds an
 * SDP answer from the stored offer and the added tracks (accepted sections get the track's payload
 * type, rtpmap/rtcp-fb copied from the offer, the H264 profile as fmtp and the packetizer's
 * ssrc/cname; the others are rejected with port 0); generates random ICE credentials, a random
 * "fingerprint" and one 127.0.0.1 host candidate; then plays the callbacks of a peer that connects
 * (description, gathering, and from a separate thread ICE/connection state and track open). Sent
 * messages are counted per track; those on H264 tracks are appended to the file named by
 * CYREMEX_DATACHANNEL_VIDEO_DUMP, which gives a playable Annex-B .h264 stream.
 *
 * What it does not do: no ICE, DTLS, SRTP, RTP or RTCP; nothing goes on the network, PLI/REMB
 * handlers never fire, and the answer's credentials and fingerprint are fake, so a browser cannot
 * connect to it or play from it. The CYREMEX_DATACHANNEL_AUDIO_DUMP variable is not supported.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define LOCK() pthread_mutex_lock(&mu)
#define UNLOCK() pthread_mutex_unlock(&mu)
#define RTC_ERR_INVALID -1
#define RTC_ERR_FAILURE -2
#define RTC_ERR_NOT_AVAIL -3
#define RTC_ERR_TOO_SMALL -4
#define CODEC_H264 0
#define MAX_TRACKS 16

typedef void (*log_cb)(int level, const char *message);
typedef void (*desc_cb)(int pc, const char *sdp, const char *type, void *ptr); /* also candidates */
typedef void (*state_cb)(int pc, int state, void *ptr); /* connection, ICE and gathering state */
typedef void (*id_cb)(int id, void *ptr);               /* track open/closed, PLI */
typedef void (*remb_cb)(int tr, unsigned int bitrate, void *ptr);

/* Only the leading fields, whose offsets are the same in every release, are declared and read. */
typedef struct { const char **iceServers; int iceServersCount; } rtcConfiguration;
typedef struct { int direction, codec, payloadType; uint32_t ssrc; const char *mid, *name, *msid, *trackId, *profile; } rtcTrackInit;
typedef struct { uint32_t ssrc; const char *cname; uint8_t payloadType; uint32_t clockRate; } rtcPacketizerInit;

struct track {
	int id, pc, codec, pt, open;
	uint32_t ssrc, pkt_ssrc, timestamp;
	char *mid, *profile, *cname;
	unsigned long long bytes, msgs;
	id_cb open_cb, closed_cb, pli_cb;
	remb_cb remb_cb;
	struct track *next;
};

struct pc {
	int id, closed, negotiated, connected, port, remote_port;
	unsigned long long session;
	char ufrag[9], pwd[25], fingerprint[96], *remote, *local;
	desc_cb desc_cb, cand_cb;
	state_cb state_cb, ice_cb, gathering_cb;
	struct pc *next;
};

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static struct pc *pcs;
static struct track *tracks;
static int next_id = 1, log_level, dump_tried;
static log_cb logger;
static FILE *video_dump;

/* Never called with mu held, so a log callback may call back into the library. */
static void rtc_log(int level, const char *fmt, ...) {
	log_cb cb = __atomic_load_n(&logger, __ATOMIC_ACQUIRE);
	if (level > __atomic_load_n(&log_level, __ATOMIC_ACQUIRE)) return;
	char buf[1024];
	va_list ap;
	va_start(ap, fmt);
	vsnprintf(buf, sizeof buf, fmt, ap);
	va_end(ap);
	if (cb) cb(level, buf);
	else fprintf(stderr, "rtc: %s\n", buf);
}

static void rnd(void *p, size_t n) {
	if (getrandom(p, n, 0) != (ssize_t)n)
		for (size_t i = 0; i < n; i++) ((unsigned char *)p)[i] = (unsigned char)rand();
}

static void rnd_str(char *out, int n) { /* n <= 32 ice-chars */
	unsigned char b[32];
	rnd(b, (size_t)n);
	for (int i = 0; i < n; i++) out[i] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/"[b[i] % 64];
	out[n] = 0;
}

typedef struct { char *p; size_t n, cap; } sb;

static void sbf(sb *s, const char *fmt, ...) {
	for (;;) {
		va_list ap;
		va_start(ap, fmt);
		int k = vsnprintf(s->p ? s->p + s->n : NULL, s->p ? s->cap - s->n : 0, fmt, ap);
		va_end(ap);
		if (k < 0) return;
		if (s->p && s->n + (size_t)k < s->cap) { s->n += (size_t)k; return; }
		size_t cap = (s->cap + (size_t)k + 1) * 2;
		char *np = realloc(s->p, cap);
		if (!np) return;
		s->p = np, s->cap = cap;
	}
}

static struct pc *find_pc(int id) { struct pc *p = pcs; while (p && p->id != id) p = p->next; return p; }
static struct track *find_tr(int id) { struct track *t = tracks; while (t && t->id != id) t = t->next; return t; }
static char *sdup(const char *s) { return s ? strdup(s) : NULL; }
static void free_tr(struct track *t) { free(t->mid), free(t->profile), free(t->cname), free(t); }
static void free_pc(struct pc *p) { free(p->remote), free(p->local), free(p); }

/* Copies s with its NUL like rtc.h getters: returns strlen+1, or only that when buf is NULL. */
static int copy_out(const char *s, char *buf, int size) {
	int n = (int)strlen(s) + 1;
	return !buf ? n : size < n ? RTC_ERR_TOO_SMALL : (memcpy(buf, s, (size_t)n), n);
}

/* Appends to out every line of ln[a..b) that starts with prefix (at most one if once is set). */
static const char *copy_lines(sb *out, char **ln, int a, int b, const char *prefix, int once) {
	const char *found = NULL;
	for (int i = a; i < b && !(once && found); i++)
		if (!strncmp(ln[i], prefix, strlen(prefix))) {
			found = ln[i];
			if (out) sbf(out, "%s\r\n", found);
		}
	return found;
}

/* Builds the answer for p from its offer and tracks; called with mu held. */
static char *build_answer(struct pc *p, char *first_mid, size_t first_mid_size) {
	char *copy = strdup(p->remote), *save = NULL, **ln = NULL, key[48];
	int nl = 0;
	if (!copy) return NULL;
	for (char *s = strtok_r(copy, "\n", &save); s; s = strtok_r(NULL, "\n", &save)) {
		char **nln = realloc(ln, (size_t)(nl + 1) * sizeof *ln);
		if (!nln) break;
		s[strcspn(s, "\r")] = 0;
		(ln = nln)[nl++] = s;
	}
	sb m = {0}, g = {0}, out = {0};
	first_mid[0] = 0;
	for (int a = 0, b; a < nl; a = b) {
		for (b = a + 1; b < nl && strncmp(ln[b], "m=", 2); b++) {}
		char media[32], proto[64];
		int port, off = 0;
		if (sscanf(ln[a], "m=%31s %d %63s %n", media, &port, proto, &off) < 3) continue;
		const char *mid = copy_lines(NULL, ln, a + 1, b, "a=mid:", 1);
		struct track *t = tracks;
		while (mid && t && (t->pc != p->id || strcmp(t->mid, mid + 6))) t = t->next;
		if (!mid || !t) {
			sbf(&m, "m=%s 0 %s %s\r\nc=IN IP4 0.0.0.0\r\n%s%sa=inactive\r\n", media, proto,
			    off ? ln[a] + off : "", mid ? mid : "", mid ? "\r\n" : "");
			continue;
		}
		sbf(&m, "m=%s 9 %s %d\r\nc=IN IP4 0.0.0.0\r\n%s\r\na=sendonly\r\na=rtcp-mux\r\n", media, proto, t->pt, mid);
		snprintf(key, sizeof key, "a=rtpmap:%d ", t->pt);
		copy_lines(&m, ln, a, b, key, 1);
		snprintf(key, sizeof key, "a=fmtp:%d ", t->pt);
		if (t->codec == CODEC_H264 && t->profile) sbf(&m, "%s%s\r\n", key, t->profile);
		else copy_lines(&m, ln, a, b, key, 1);
		snprintf(key, sizeof key, "a=rtcp-fb:%d ", t->pt);
		copy_lines(&m, ln, a, b, key, 0);
		sbf(&m, "a=ssrc:%u cname:%s\r\n", t->pkt_ssrc ? t->pkt_ssrc : t->ssrc, t->cname ? t->cname : "cyremex");
		sbf(&m, "a=ice-ufrag:%s\r\na=ice-pwd:%s\r\na=fingerprint:sha-256 %s\r\na=setup:passive\r\n",
		    p->ufrag, p->pwd, p->fingerprint);
		if (!first_mid[0]) {
			snprintf(first_mid, first_mid_size, "%s", mid + 6);
			sbf(&m, "a=candidate:1 1 UDP 2122317823 127.0.0.1 %d typ host\r\na=end-of-candidates\r\n", p->port);
		}
		sbf(&g, " %s", mid + 6);
	}
	sbf(&out, "v=0\r\no=rtc %llu 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n", p->session);
	if (g.p) sbf(&out, "a=group:BUNDLE%s\r\n", g.p);
	sbf(&out, "a=msid-semantic:WMS *\r\n%s", m.p ? m.p : "");
	free(m.p), free(g.p), free(ln), free(copy);
	return out.p;
}

/* Fires the open (open=1) or closed (open=0) callbacks of pc's tracks, outside the lock. */
static void fire_tracks(int pc, int open) {
	int ids[MAX_TRACKS], n = 0;
	id_cb cbs[MAX_TRACKS];
	LOCK();
	struct pc *p = find_pc(pc);
	for (struct track *t = tracks; p && !(open && p->closed) && t && n < MAX_TRACKS; t = t->next)
		if (t->pc == pc) t->open = open, ids[n] = t->id, cbs[n++] = open ? t->open_cb : t->closed_cb;
	UNLOCK();
	for (int i = 0; i < n; i++) if (cbs[i]) cbs[i](ids[i], NULL);
}

/* Plays a connecting peer: ICE checking, Connecting, ICE connected, Connected, then tracks open. */
static void *connect_thread(void *arg) {
	static const int steps[4][2] = {{1, 1}, {0, 1}, {1, 2}, {0, 2}}; /* {is ICE, state} */
	int id = (int)(intptr_t)arg;
	usleep(200000); /* lets the caller return the answer first */
	for (int i = 0; i < 4; i++) {
		LOCK();
		struct pc *p = find_pc(id);
		int alive = p && !p->closed;
		state_cb cb = alive ? (steps[i][0] ? p->ice_cb : p->state_cb) : NULL;
		if (alive && i == 3) p->connected = 1;
		UNLOCK();
		if (!alive) return NULL;
		if (cb) cb(id, steps[i][1], NULL);
	}
	fire_tracks(id, 1);
	return NULL;
}

EXPORT void rtcInitLogger(int level, log_cb cb) {
	__atomic_store_n(&logger, cb, __ATOMIC_RELEASE);
	__atomic_store_n(&log_level, level, __ATOMIC_RELEASE);
	rtc_log(4, "libdatachannel stand-in loaded (no ICE/DTLS/SRTP: nothing is sent on the network)");
}

EXPORT void rtcCleanup(void) {
	LOCK();
	for (struct track *t; (t = tracks);) tracks = t->next, free_tr(t);
	for (struct pc *p; (p = pcs);) pcs = p->next, free_pc(p);
	if (video_dump) fclose(video_dump);
	video_dump = NULL, dump_tried = 0;
	UNLOCK();
}

EXPORT int rtcCreatePeerConnection(const rtcConfiguration *config) {
	struct pc *p = config ? calloc(1, sizeof *p) : NULL;
	if (!p) return config ? RTC_ERR_FAILURE : RTC_ERR_INVALID;
	unsigned char fp[32];
	unsigned short ports[2];
	rnd(fp, sizeof fp), rnd(ports, sizeof ports), rnd(&p->session, sizeof p->session);
	p->session >>= 1;
	char *f = p->fingerprint;
	for (int i = 0; i < 32; i++) f += sprintf(f, i ? ":%02X" : "%02X", fp[i]);
	rnd_str(p->ufrag, 8), rnd_str(p->pwd, 24);
	p->port = 49152 + ports[0] % 16384, p->remote_port = 49152 + ports[1] % 16384;
	LOCK();
	int id = p->id = next_id++;
	p->next = pcs, pcs = p;
	UNLOCK();
	rtc_log(5, "peer connection %d created (%d ICE servers ignored)", id, config->iceServersCount);
	return id;
}

EXPORT int rtcClosePeerConnection(int pc) {
	LOCK();
	struct pc *p = find_pc(pc);
	int was_closed = p ? p->closed : 1;
	state_cb ice = p ? p->ice_cb : NULL, state = p ? p->state_cb : NULL;
	if (p) p->closed = 1, p->connected = 0;
	UNLOCK();
	if (!p || was_closed) return p ? 0 : RTC_ERR_INVALID;
	fire_tracks(pc, 0);
	if (ice) ice(pc, 6, NULL);
	if (state) state(pc, 5, NULL);
	return 0;
}

EXPORT int rtcDeletePeerConnection(int pc) {
	if (rtcClosePeerConnection(pc) < 0) return RTC_ERR_INVALID;
	sb stats = {0};
	LOCK();
	struct pc **pp = &pcs;
	while (*pp && (*pp)->id != pc) pp = &(*pp)->next;
	if (*pp) { struct pc *p = *pp; *pp = p->next, free_pc(p); }
	for (struct track **tp = &tracks, *t; (t = *tp);) {
		if (t->pc != pc) { tp = &t->next; continue; }
		sbf(&stats, "; track %d (mid %s): %llu messages, %llu bytes", t->id, t->mid, t->msgs, t->bytes);
		*tp = t->next, free_tr(t);
	}
	UNLOCK();
	rtc_log(4, "peer connection %d deleted%s", pc, stats.p ? stats.p : "");
	free(stats.p);
	return 0;
}

/* Stores value in field of the pc or track with that id. */
#define SETTER(name, find, field, type)            \
	EXPORT int name(int id, type value) {          \
		LOCK();                                    \
		__typeof__(find(id)) x = find(id);         \
		if (x) x->field = value;                   \
		UNLOCK();                                  \
		return x ? 0 : RTC_ERR_INVALID;            \
	}
SETTER(rtcSetLocalDescriptionCallback, find_pc, desc_cb, desc_cb)
SETTER(rtcSetLocalCandidateCallback, find_pc, cand_cb, desc_cb)
SETTER(rtcSetStateChangeCallback, find_pc, state_cb, state_cb)
SETTER(rtcSetIceStateChangeCallback, find_pc, ice_cb, state_cb)
SETTER(rtcSetGatheringStateChangeCallback, find_pc, gathering_cb, state_cb)
SETTER(rtcSetOpenCallback, find_tr, open_cb, id_cb)
SETTER(rtcSetClosedCallback, find_tr, closed_cb, id_cb)
SETTER(rtcChainPliHandler, find_tr, pli_cb, id_cb)
SETTER(rtcChainRembHandler, find_tr, remb_cb, remb_cb)
SETTER(rtcSetTrackRtpTimestamp, find_tr, timestamp, uint32_t)

static int exists(int id, int is_track) {
	LOCK();
	int ok = is_track ? find_tr(id) != NULL : find_pc(id) != NULL;
	UNLOCK();
	return ok ? 0 : RTC_ERR_INVALID;
}
EXPORT int rtcChainRtcpSrReporter(int tr) { return exists(tr, 1); }
EXPORT int rtcChainRtcpNackResponder(int tr, unsigned int maxStoredPacketsCount) { (void)maxStoredPacketsCount; return exists(tr, 1); }
EXPORT int rtcAddRemoteCandidate(int pc, const char *cand, const char *mid) { (void)mid; return cand ? exists(pc, 0) : RTC_ERR_INVALID; }

EXPORT int rtcAddTrackEx(int pc, const rtcTrackInit *init) {
	struct track *t = init ? calloc(1, sizeof *t) : NULL;
	if (!t) return init ? RTC_ERR_FAILURE : RTC_ERR_INVALID;
	t->codec = init->codec, t->pt = init->payloadType, t->ssrc = init->ssrc;
	t->mid = strdup(init->mid ? init->mid : init->codec >= 128 ? "audio" : "video");
	t->profile = sdup(init->profile);
	LOCK();
	struct pc *p = find_pc(pc);
	int id = p && !p->closed ? (t->id = next_id++) : RTC_ERR_INVALID;
	if (id > 0) t->pc = pc, t->next = tracks, tracks = t;
	UNLOCK();
	if (id < 0) free_tr(t);
	return id;
}

static int set_packetizer(int tr, const rtcPacketizerInit *init) {
	if (!init) return RTC_ERR_INVALID;
	char *cname = sdup(init->cname);
	LOCK();
	struct track *t = find_tr(tr);
	if (t) t->pkt_ssrc = init->ssrc, free(t->cname), t->cname = cname, cname = NULL;
	UNLOCK();
	free(cname);
	return t ? 0 : RTC_ERR_INVALID;
}

/* Only ssrc and cname are read (their offsets never changed); the packets are never built. */
EXPORT int rtcSetH264Packetizer(int tr, const rtcPacketizerInit *init) { return set_packetizer(tr, init); }
EXPORT int rtcSetOpusPacketizer(int tr, const rtcPacketizerInit *init) { return set_packetizer(tr, init); }

EXPORT int rtcSetRemoteDescription(int pc, const char *sdp, const char *type) {
	if (!sdp || (type && strcmp(type, "offer"))) return RTC_ERR_INVALID; /* only offers are answered */
	char *copy = strdup(sdp);
	LOCK();
	struct pc *p = find_pc(pc);
	if (p && !p->closed) free(p->remote), p->remote = copy, copy = NULL;
	UNLOCK();
	free(copy);
	return copy ? RTC_ERR_INVALID : 0;
}

EXPORT int rtcSetLocalDescription(int pc, const char *type) {
	if (type && strcmp(type, "answer")) return RTC_ERR_FAILURE; /* cannot create offers */
	char mid[64], cand[96], *answer = NULL;
	desc_cb desc = NULL, on_cand = NULL;
	state_cb gathering = NULL;
	int start = 0;
	LOCK();
	struct pc *p = find_pc(pc);
	int rc = !p || p->closed ? RTC_ERR_INVALID : !p->remote ? RTC_ERR_FAILURE : 0;
	if (rc == 0 && !(answer = build_answer(p, mid, sizeof mid))) rc = RTC_ERR_FAILURE;
	if (rc == 0) {
		free(p->local);
		p->local = strdup(answer);
		snprintf(cand, sizeof cand, "a=candidate:1 1 UDP 2122317823 127.0.0.1 %d typ host", p->port);
		desc = p->desc_cb, on_cand = p->cand_cb, gathering = p->gathering_cb;
		start = !p->negotiated, p->negotiated = 1;
	}
	UNLOCK();
	if (rc < 0) return rc;
	if (desc) desc(pc, answer, "answer", NULL);
	if (gathering) gathering(pc, 1, NULL);
	if (on_cand && mid[0]) on_cand(pc, cand, mid, NULL);
	if (gathering) gathering(pc, 2, NULL);
	free(answer);
	pthread_t th;
	if (start && pthread_create(&th, NULL, connect_thread, (void *)(intptr_t)pc) == 0) pthread_detach(th);
	return 0;
}

EXPORT int rtcGetLocalDescription(int pc, char *buffer, int size) {
	LOCK();
	struct pc *p = find_pc(pc);
	int rc = !p ? RTC_ERR_INVALID : !p->local ? RTC_ERR_NOT_AVAIL : copy_out(p->local, buffer, size);
	UNLOCK();
	return rc;
}

EXPORT int rtcGetRemoteAddress(int pc, char *buffer, int size) {
	char addr[32];
	LOCK();
	struct pc *p = find_pc(pc);
	if (p) snprintf(addr, sizeof addr, "127.0.0.1:%d", p->remote_port);
	int rc = !p ? RTC_ERR_INVALID : !p->connected ? RTC_ERR_NOT_AVAIL : copy_out(addr, buffer, size);
	UNLOCK();
	return rc;
}

EXPORT int rtcSendMessage(int id, const char *data, int size) {
	if ((!data && size != 0) || size < 0) return RTC_ERR_INVALID;
	const char *path = NULL;
	LOCK();
	struct track *t = find_tr(id);
	int rc = !t ? RTC_ERR_INVALID : !t->open ? RTC_ERR_FAILURE : size;
	if (rc >= 0) t->msgs++, t->bytes += (unsigned long long)size;
	if (rc >= 0 && t->codec == CODEC_H264) {
		if (!dump_tried && (path = getenv("CYREMEX_DATACHANNEL_VIDEO_DUMP")) && *path)
			video_dump = fopen(path, "ab");
		dump_tried = 1;
		if (video_dump && size > 0) fwrite(data, 1, (size_t)size, video_dump), fflush(video_dump);
	}
	int dump_ok = video_dump != NULL;
	UNLOCK();
	if (path && *path) rtc_log(dump_ok ? 4 : 3, "%s video dump file %s", dump_ok ? "appending H264 messages to" : "cannot open", path);
	return rc;
}
