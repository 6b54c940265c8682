/* Stand-in for the native evmevo library (the maker's in-game ad service, texture renderer and
 * media player), which is not rebuilt here: the functions that ElvoTix.cs calls, in plain C,
 * answering from what they were given. The ElvoTix project builds it with gcc into libevmevo.so. */
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define VERSION 0.1f

enum { LOG_DEBUG, LOG_INFO, LOG_WARNING, LOG_ERROR };

typedef void (*log_cb)(void *userData, int level, const char *msg);
typedef void (*message_cb)(void *userData, const char *msg);
typedef void (*event_cb)(void *userData);
typedef void (*texture_cb)(void *userData, int id, int token);
typedef void (*progress_cb)(void *userData, int id, int token, float fullness);
typedef void (*audit_color_cb)(void *userData, int id, int token, float timePos, float normX, float normY, uint32_t color);
typedef void (*uri_cb)(void *userData, int isPost, const char *uri, const char *body);
typedef void (*custom_cb)(void *userData, void *nativeTexturePtr, int width, int height, const void *data, int size);

/* Each Register... call keeps one (callback, userData) pair; a NULL callback clears it. */
#define CALLBACK(type, slot, function) static struct { type fn; void *userData; } slot; \
	EXPORT void function(type fn, void *userData) { slot.fn = fn; slot.userData = userData; }
#define FIRE(slot, ...) do { if (slot.fn) slot.fn(slot.userData, ##__VA_ARGS__); } while (0)

CALLBACK(log_cb, on_log, Evmevo_RegisterLogCallback)
CALLBACK(message_cb, on_message, Evmevo_RegisterMessageCallback)
CALLBACK(event_cb, on_message_event, Evmevo_RegisterMessageEventCallback)
CALLBACK(texture_cb, on_update, Evmevo_RegisterTextureUpdateCallback)
CALLBACK(texture_cb, on_impression, Evmevo_RegisterTextureImpressionCallback)
CALLBACK(progress_cb, on_placement_progress, Evmevo_RegisterTexturePlacementProgressCallback)
CALLBACK(message_cb, on_playback_info, Evmevo_RegisterTexturePlaybackInfoCallback)
CALLBACK(progress_cb, on_playback_progress, Evmevo_RegisterTexturePlaybackProgressCallback)
CALLBACK(texture_cb, on_playback_complete, Evmevo_RegisterTexturePlaybackCompleteCallback)
CALLBACK(texture_cb, on_init, Evmevo_RegisterTextureInitCallback)
CALLBACK(audit_color_cb, on_audit_color, Evmevo_RegisterTextureAuditColorCallback)
CALLBACK(custom_cb, custom_handler, Evmevo__Texture_NativeRenderer_AssignCustomHandler)

static const char *str(const char *s) { return s ? s : ""; }

/* ---------------------------------------------------------------------------- logging */
static int log_level = LOG_INFO;

static void log_line(int level, const char *format, ...)
{
	char line[2048];
	va_list args;
	if (level < log_level || !on_log.fn) return;
	va_start(args, format);
	vsnprintf(line, sizeof line, format, args);
	va_end(args);
	on_log.fn(on_log.userData, level, line);
}

EXPORT void Evmevo_SetLogLevel(int logLevel) { log_level = logLevel; }

/* ---------------------------------------------------------------------------- app state */
static char developer_key[256], consent_string[1024];
static int is_active, is_consent_allowed;

EXPORT float Evmevo_GetVersionFloat(void) { return VERSION; }

EXPORT void Evmevo_SetDeveloperKey(const char *devkey)
{
	log_line(LOG_DEBUG, "%s devkey=%s", __func__, str(devkey));
	snprintf(developer_key, sizeof developer_key, "%s", str(devkey));
}

EXPORT void Evmevo_ApplicationActive(int isActive)
{
	log_line(LOG_DEBUG, "%s isActive=%d", __func__, isActive);
	is_active = isActive;
}

EXPORT void Evmevo_SetGDPRConsent(int isAllowed, const char *consentString)
{
	log_line(LOG_DEBUG, "%s isAllowed=%d consentString=%s", __func__, isAllowed, str(consentString));
	is_consent_allowed = isAllowed;
	snprintf(consent_string, sizeof consent_string, "%s", str(consentString));
}

EXPORT void Evmevo_ApplicationQuit(void) { log_line(LOG_DEBUG, "%s", __func__); }

EXPORT void *Evmevo_InternalDebugging(void *p1, void *p2)
{
	log_line(LOG_DEBUG, "%s p1=%p p2=%p", __func__, p1, p2);
	return NULL;
}

EXPORT void Evmevo_FreeString(void *str) { free(str); }

/* ---------------------------------------------------------------------------- messages */
static char *pending, *returned; /* pending messages joined by '\n'; the last string returned */

static void queue_message(const char *prefix, const char *text)
{
	size_t used = pending ? strlen(pending) + 1 : 0;
	pending = realloc(pending, used + strlen(prefix) + strlen(text) + 1);
	if (used) pending[used - 1] = '\n';
	sprintf(pending + used, "%s%s", prefix, text);
	FIRE(on_message, pending + used);
	FIRE(on_message_event);
}

EXPORT void Evmevo_Entrypoint(const char *name) { queue_message("entrypoint ", str(name)); }
EXPORT void Evmevo_CampaignSync(void) { queue_message("sync", ""); }

EXPORT const char *Evmevo_GetMessages(void)
{
	free(returned);
	returned = pending;
	pending = NULL;
	return returned;
}

/* ---------------------------------------------------------------------------- metrics */
struct metric { char *name; float value; char *text; struct metric *next; };
static struct metric *metrics[2]; /* user metrics, system metrics */

static struct metric *find_metric(int system, const char *name, bool create)
{
	struct metric *m;
	for (m = metrics[system]; m; m = m->next) if (strcmp(m->name, str(name)) == 0) return m;
	if (!create)
		return NULL;
	m = calloc(1, sizeof *m);
	m->name = strdup(str(name));
	m->next = metrics[system];
	metrics[system] = m;
	return m;
}

static float metric_set(int system, const char *name, float value, int operation)
{
	struct metric *m = find_metric(system, name, true);
	m->value = operation == 1 ? m->value + value : value; /* 1: kEvmevoMetricSetOperationAdd */
	return m->value;
}

static void metric_set_s(int system, const char *name, const char *value, int operation)
{
	struct metric *m = find_metric(system, name, true);
	size_t used = operation == 1 && m->text ? strlen(m->text) : 0; /* 1 appends */
	if (!used) {
		free(m->text);
		m->text = NULL;
	}
	m->text = realloc(m->text, used + strlen(str(value)) + 1);
	strcpy(m->text + used, str(value));
}

static float metric_get(int system, const char *name)
{
	struct metric *m = find_metric(system, name, false);
	return m ? m->value : 0;
}

static char *metric_get_s(int system, const char *name)
{
	struct metric *m = find_metric(system, name, false);
	return m && m->text ? strdup(m->text) : NULL;
}

EXPORT float Evmevo_MetricSet(const char *name, float value, int operation) { return metric_set(0, name, value, operation); }
EXPORT float Evmevo_SystemMetricSet(const char *name, float value, int operation) { return metric_set(1, name, value, operation); }
EXPORT void Evmevo_MetricSetS(const char *name, const char *value, int operation) { metric_set_s(0, name, value, operation); }
EXPORT void Evmevo_SystemMetricSetS(const char *name, const char *value, int operation) { metric_set_s(1, name, value, operation); }
EXPORT float Evmevo_MetricGet(const char *passedKey) { return metric_get(0, passedKey); }
EXPORT float Evmevo_SystemMetricGet(const char *passedKey) { return metric_get(1, passedKey); }
EXPORT char *Evmevo_MetricGetS(const char *passedKey) { return metric_get_s(0, passedKey); }
EXPORT char *Evmevo_SystemMetricGetS(const char *passedKey) { return metric_get_s(1, passedKey); }
EXPORT bool Evmevo_MetricKeyExists(const char *name) { return find_metric(0, name, false) != NULL; }

/* Stores a hex digest of the value, never the value itself: FNV-1a 64 whatever the algorithm. */
EXPORT void Evmevo_HashedMetricSetS(const char *name, const char *value, int hashAlgorithm)
{
	uint64_t hash = 14695981039346656037ULL;
	const unsigned char *p;
	char digest[17];
	for (p = (const unsigned char *)str(value); *p; p++) hash = (hash ^ *p) * 1099511628211ULL;
	snprintf(digest, sizeof digest, "%016llx", (unsigned long long)hash);
	metric_set_s(0, name, digest, 0);
}

/* ---------------------------------------------------------------------------- texture instances */
struct instance {
	int id, token, permissions, shrinksToFit, audioSampleRate, forceWidth, forceHeight;
	float meshWidth, meshHeight;
	char *channelName, *channelTags;
	bool visible, playing, paused, loop;
	unsigned char *media; /* the media's bytes, one sample each */
	size_t mediaLength, position;
	unsigned char *frame; /* current frame, RGBA */
	int frameWidth, frameHeight;
	struct instance *next;
};
static struct instance *instances;
static int next_id = 1;

static struct instance *find(int id, const char *caller)
{
	struct instance *in;
	for (in = instances; in; in = in->next) if (in->id == id) return in;
	log_line(LOG_ERROR, "%s: unknown instance id %d", caller, id);
	return NULL;
}

EXPORT int Evmevo__Texture_CreateInstanceForTexture(const char *channelName, const char *channelTags,
	int permissions, float meshWidth, float meshHeight, int shrinksToFit, int audioSampleRate,
	int forceWidth, int forceHeight)
{
	struct instance *in = calloc(1, sizeof *in);
	log_line(LOG_DEBUG, "%s channelName=%s channelTags=%s permissions=%d meshWidth=%g meshHeight=%g "
		"shrinksToFit=%d audioSampleRate=%d forceWidth=%d forceHeight=%d", __func__, str(channelName),
		str(channelTags), permissions, meshWidth, meshHeight, shrinksToFit, audioSampleRate, forceWidth, forceHeight);
	*in = (struct instance){ next_id++, 1, permissions, shrinksToFit, audioSampleRate, forceWidth, forceHeight,
		meshWidth, meshHeight, strdup(str(channelName)), strdup(str(channelTags)) };
	in->next = instances;
	instances = in;
	FIRE(on_init, in->id, in->token);
	return in->id;
}

EXPORT bool Evmevo__Texture_ResetTags(int id, const char *channelTags)
{
	struct instance *in = find(id, __func__);
	if (!in) return false;
	free(in->channelTags);
	in->channelTags = strdup(str(channelTags));
	return true;
}

EXPORT bool Evmevo__Texture_ResetPermissions(int id, int permissions)
{
	struct instance *in = find(id, __func__);
	if (!in) return false;
	in->permissions = permissions;
	return true;
}

EXPORT void Evmevo__Texture_Resync(int id)
{
	struct instance *in = find(id, __func__);
	if (!in) return;
	in->token++;
	FIRE(on_update, in->id, in->token);
}

EXPORT void Evmevo__Texture_SetMaximized(int id)
{
	log_line(LOG_DEBUG, "%s id=%d", __func__, id);
	find(id, __func__);
}

EXPORT bool Evmevo__Texture_RemoveInstance(int id)
{
	struct instance **link = &instances, *in = find(id, __func__);
	if (!in) return false;
	while (*link != in) link = &(*link)->next;
	*link = in->next;
	free(in->channelName);
	free(in->channelTags);
	free(in->media);
	free(in->frame);
	free(in);
	return true;
}

EXPORT bool Evmevo_Initialize(const char *appId, const char *appKey, int isDevelopment)
{
	log_line(LOG_DEBUG, "%s appId=%s appKey=%s isDevelopment=%d", __func__, str(appId), str(appKey), isDevelopment);
	if (!*str(appId) || !*str(appKey)) {
		log_line(LOG_ERROR, "%s: appId and appKey must not be empty", __func__);
		return false;
	}
	return true;
}

/* Forgets every texture instance and pending message. */
EXPORT void Evmevo_Uninitialize(void)
{
	log_line(LOG_DEBUG, "%s", __func__);
	while (instances) Evmevo__Texture_RemoveInstance(instances->id);
	free(pending);
	pending = NULL;
}

/* ---------------------------------------------------------------------------- playback and audio */
static unsigned char *read_file(const char *path, size_t *length)
{
	FILE *f = fopen(path, "rb");
	unsigned char *data = NULL;
	size_t got = 0;
	*length = 0;
	if (!f) return NULL;
	do {
		data = realloc(data, *length + 4096);
		got = fread(data + *length, 1, 4096, f);
		*length += got;
	} while (got == 4096);
	if (ferror(f)) {
		free(data);
		data = NULL;
	}
	fclose(f);
	return data;
}

EXPORT bool Evmevo__Texture_PlayFilename(int id, const char *filename, int loop, int paused)
{
	struct instance *in = find(id, __func__);
	unsigned char *media;
	size_t length;
	char info[4200];
	if (!in) return false;
	if (!(media = read_file(str(filename), &length))) {
		log_line(LOG_ERROR, "%s: cannot read %s", __func__, str(filename));
		return false;
	}
	free(in->media);
	in->media = media;
	in->mediaLength = length;
	in->position = 0;
	in->playing = true;
	in->paused = paused;
	in->loop = loop;
	snprintf(info, sizeof info, "playing %s", filename);
	FIRE(on_playback_info, info);
	return true;
}

static void set_paused(int id, bool paused, const char *caller)
{
	struct instance *in = find(id, caller);
	if (in) in->paused = paused;
}

EXPORT void Evmevo__Texture_PausePlayback(int id) { set_paused(id, true, __func__); }
EXPORT void Evmevo__Texture_ResumePlayback(int id) { set_paused(id, false, __func__); }

/* Writes bufferLen floats, each frame of `channels` floats taking the next sample in every channel. */
EXPORT bool Evmevo__Texture_FillAudioBuffers(int id, float *buffer, int bufferLen, int sampleRate, int channels)
{
	struct instance *in = find(id, __func__);
	int i, c, frame = channels > 0 ? channels : 1;
	if (!in || !in->playing || in->paused) return false;
	for (i = 0; i < bufferLen; i += frame) {
		float sample = 0;
		if (in->position >= in->mediaLength && in->loop) in->position = 0;
		if (in->position < in->mediaLength) sample = (in->media[in->position++] - 128) / 128.0f;
		for (c = 0; c < frame && i + c < bufferLen; c++) buffer[i + c] = sample;
	}
	if (in->position >= in->mediaLength && !in->loop) {
		in->playing = false;
		FIRE(on_playback_complete, in->id, in->token);
	}
	FIRE(on_playback_progress, in->id, in->token, in->mediaLength ? (float)in->position / in->mediaLength : 0);
	return true;
}

/* ---------------------------------------------------------------------------- frame data and rendering */
/* The stand-in's native textures are plain memory of width * height * 4 bytes, RGBA.
 * An event id names what the render thread is to do: bind, create or delete a texture. */
struct event { int id; void *texture; int width, height; };
static struct event *events;
static int event_count;

static int add_event(int id, void *texture, int width, int height)
{
	events = realloc(events, (event_count + 1) * sizeof *events);
	events[event_count] = (struct event){ id, texture, width, height };
	return event_count++;
}

static struct event *find_event(int eventId, const char *caller)
{
	if (eventId >= 0 && eventId < event_count) return &events[eventId];
	log_line(LOG_ERROR, "%s: unknown event id %d", caller, eventId);
	return NULL;
}

EXPORT int Evmevo__Texture_UpdateData(int id, const void *colors, int width, int height)
{
	struct instance *in = find(id, __func__);
	if (!in || !colors || width <= 0 || height <= 0) return 0;
	in->frame = realloc(in->frame, (size_t)width * height * 4);
	memcpy(in->frame, colors, (size_t)width * height * 4);
	in->frameWidth = width;
	in->frameHeight = height;
	FIRE(on_update, in->id, in->token);
	return 1;
}

EXPORT bool Evmevo__Texture_NativeRenderer_DoesSupportFormat(const char *format) { return strcmp(str(format), "RGBA32") == 0; }

EXPORT bool Evmevo__Texture_NativeRenderer_CanGenerateNativeTexture(const char *engine, void *infoField)
{
	return *str(engine) != 0;
}

EXPORT void Evmevo__Texture_NativeRenderer_NativeMemcpy(void *destination, const void *source, int size) { memcpy(destination, source, size); }

EXPORT int Evmevo__Texture_NativeRenderer_GetRenderID(int id, void *nativeTexturePtr, int width, int height,
	void *nativeContext, int nativeContextSize)
{
	return find(id, __func__) ? add_event(id, nativeTexturePtr, width, height) : -1;
}

static void render(int eventId)
{
	struct event *e = find_event(eventId, __func__);
	struct instance *in = e ? find(e->id, __func__) : NULL;
	int size, textureSize;
	uint32_t color = 0;
	if (!in) return;
	size = in->frameWidth * in->frameHeight * 4;
	textureSize = e->width * e->height * 4;
	if (custom_handler.fn) custom_handler.fn(custom_handler.userData, e->texture, e->width, e->height, in->frame, size);
	else if (in->frame && e->texture) memcpy(e->texture, in->frame, size < textureSize ? size : textureSize);
	if (in->frame) { /* the centre pixel, packed as 0xRRBBGGAA */
		const unsigned char *p = in->frame + ((in->frameHeight / 2) * in->frameWidth + in->frameWidth / 2) * 4;
		color = (uint32_t)p[0] << 24 | (uint32_t)p[2] << 16 | (uint32_t)p[1] << 8 | p[3];
	}
	FIRE(on_audit_color, in->id, in->token,
		in->audioSampleRate ? (float)in->position / in->audioSampleRate : 0, 0.5f, 0.5f, color);
}

static void update(int eventId, void *data)
{
	struct event *e = find_event(eventId, __func__);
	struct instance *in = e ? find(e->id, __func__) : NULL;
	if (in && in->frame) memcpy(data, in->frame, (size_t)in->frameWidth * in->frameHeight * 4);
}

static void create_texture(int eventId)
{
	struct event *e = find_event(eventId, __func__);
	if (e) e->texture = calloc((size_t)e->width * e->height, 4);
}

static void destroy_texture(int eventId)
{
	struct event *e = find_event(eventId, __func__);
	if (e) {
		free(e->texture);
		e->texture = NULL;
	}
}

EXPORT void *Evmevo__Texture_NativeRenderer_GetRenderCallback(const char *engine, void *info) { return (void *)render; }
EXPORT void *Evmevo__Texture_NativeRenderer_GetUpdaterCallback(void) { return (void *)update; }
EXPORT void *Evmevo__Texture_NativeRenderer_GetCreatorCallback(void) { return (void *)create_texture; }
EXPORT void *Evmevo__Texture_NativeRenderer_GetDestroyerCallback(void) { return (void *)destroy_texture; }

EXPORT int Evmevo__Texture_NativeRenderer_CreateNative_PrepareTextureCreationParams(int id, int width, int height)
{
	return add_event(id, NULL, width, height);
}

EXPORT int Evmevo__Texture_NativeRenderer_CreateNative_PrepareTextureDeletionParams(void *texPtr)
{
	return add_event(0, texPtr, 0, 0);
}

EXPORT void *Evmevo__Texture_NativeRenderer_CreateNative_GetNativeResource(int EventID)
{
	struct event *e = find_event(EventID, __func__);
	return e ? e->texture : NULL;
}

/* ---------------------------------------------------------------------------- visibility */
EXPORT void Evmevo__Texture_SetVisibility(int id, int enabled)
{
	struct instance *in = find(id, __func__);
	if (!in) return;
	if (enabled && !in->visible) FIRE(on_impression, in->id, in->token);
	in->visible = enabled;
}

EXPORT void Evmevo__Texture_SetVisibilityScore(int id, float screenSum, float objectSum, float minAngle)
{
	struct instance *in = find(id, __func__);
	float fullness = objectSum > 0 ? screenSum / objectSum : 0;
	if (in) FIRE(on_placement_progress, in->id, in->token, fullness < 0 ? 0 : fullness > 1 ? 1 : fullness);
}

/* ---------------------------------------------------------------------------- interaction */
struct hook { char *schema; uri_cb fn; void *userData; struct hook *next; };
static struct hook *hooks;

EXPORT void Evmevo_RegisterUriSchemaHook(const char *schema, uri_cb callback, void *userData)
{
	struct hook *h;
	for (h = hooks; h && strcmp(h->schema, str(schema)) != 0; h = h->next)
		;
	if (!h) {
		h = calloc(1, sizeof *h);
		h->schema = strdup(str(schema));
		h->next = hooks;
		hooks = h;
	}
	h->fn = callback;
	h->userData = userData;
}

/* Calls the hook of each registered schema that the name starts with, followed by ':'. */
static void interact(int id, const char *name, const char *caller)
{
	struct hook *h;
	if (!find(id, caller)) return;
	for (h = hooks; h; h = h->next) {
		size_t n = strlen(h->schema);
		if (h->fn && strncmp(str(name), h->schema, n) == 0 && str(name)[n] == ':') h->fn(h->userData, 0, name, "");
	}
}

EXPORT void Evmevo__Texture_Interact(int id, int button, const char *name)
{
	log_line(LOG_DEBUG, "%s id=%d button=%d name=%s", __func__, id, button, str(name));
	interact(id, name, __func__);
}

EXPORT void Evmevo__Texture_InteractXY(int id, float x, float y, int button, const char *name)
{
	log_line(LOG_DEBUG, "%s id=%d x=%g y=%g button=%d name=%s", __func__, id, x, y, button, str(name));
	interact(id, name, __func__);
}
