/* Stand-in for OBS Studio 30 (libobs) and the Windows APIs that BrinoZo calls: the functions
 * that the two halves of the stand-in share. It renders, encodes, captures and plays nothing.
 * core.c: the machine file, Windows calls, libobs core, data, sources, scenes, views,
 *         properties, signals, meters, the frame clock and the preview display.
 * outputs.c: encoder types, encoders, services and outputs (FLV file and RTMP over TCP). */
#ifndef STANDIN_H
#define STANDIN_H
#include <stddef.h>
#include <stdint.h>
#include <stdbool.h>

/* core.c: whether obs_open_module + obs_init_module loaded the module (name without .dll). */
bool standin_module_loaded(const char *module);
/* core.c: whether the machine file says the GPU has NVENC. */
bool standin_machine_nvenc(void);

/* core.c: obs_data_t readers; a missing name gives NULL or the default. */
const char *standin_data_string(void *data, const char *name);
long long standin_data_int(void *data, const char *name, long long def);

/* core.c: signal handlers and calldata. Emit calls every connected callback, never while a
 * stand-in lock is held. */
void *standin_signal_handler_create(void);
void standin_signal_handler_destroy(void *handler);
void standin_signal_emit(void *handler, const char *signal, void *calldata);
void *standin_calldata_create(void);
void standin_calldata_set_string(void *calldata, const char *name, const char *value);
void standin_calldata_set_int(void *calldata, const char *name, long long value);
void standin_calldata_destroy(void *calldata);

/* core.c: a video handle from obs_get_video() or obs_view_add2(). Size, frame rate, and a
 * one-line text of what the frame shows now: "WxH" then, for each visible item of the scene
 * on that video's channel 0, "; <source name> x,y WxH". Returns the text length. */
void standin_video_size(void *video, uint32_t *width, uint32_t *height);
double standin_video_fps(void);
size_t standin_video_describe(void *video, char *buffer, size_t capacity);

#endif
