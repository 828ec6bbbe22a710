/*
 * BravilorUpscaler.dll: a plain stand-in for a GPU renderer plug-in. The real one is handed the
 * engine's Direct3D device and runs the upscalers and frame generation on the GPU. Here no engine
 * hands it a device, so it reports no renderer, every backend and frame generation unsupported,
 * and every render event it is sent as failed. The exports are the cdecl ones BrileRio's
 * UpscalerNative binds, ABI 7; folder paths arrive as UTF-16.
 */
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef void (*log_fn)(int level, const char *msg);

enum { EV_UPSCALE = 1, EV_RELEASE, EV_FGPREP, EV_VRS };
enum { NO_DEVICE = 1 };

static log_fn logger;
static int failed, last_error;

static void say(const char *msg)
{
    if (logger) logger(1, msg);
}

/* The engine's render-thread callback: with no device nothing can be upscaled or prepared. */
static void on_event(int id)
{
    if (id == EV_RELEASE) return;
    failed++;
    last_error = NO_DEVICE;
}

EXPORT int rup_abi_version(void) { return 7; }

EXPORT void rup_set_log(log_fn log)
{
    logger = log;
    say("stand-in renderer plug-in: no graphics device");
}

/* Renderer 0: the engine never loaded the plug-in's interfaces, so it has no device. */
EXPORT int rup_status(int *unity_loaded, int *has_d3d12)
{
    *unity_loaded = 0;
    *has_d3d12 = 0;
    return 0;
}

EXPORT int rup_has_d3d11(void) { return 0; }

EXPORT int rup_fsr_load(const uint16_t *folder)
{
    (void)folder;
    say("FSR: no Direct3D 12 device");
    return 0;
}

/* Bit 1 XeSS 1.2, bit 2 XeSS 1.1: neither. */
EXPORT int rup_xess_load(const uint16_t *folder)
{
    (void)folder;
    say("XeSS: no Direct3D device");
    return 0;
}

EXPORT void rup_dlss_set_folder(const uint16_t *folder) { (void)folder; }
EXPORT void rup_dlss_set_search(const uint16_t *folder) { (void)folder; }
/* 0: DLSS unavailable. */
EXPORT int rup_dlss_state(void) { return 0; }
EXPORT void rup_dlss_preset(int preset) { (void)preset; }

EXPORT void *rup_event_func(void) { return (void *)on_event; }
EXPORT int rup_event_upscale(void) { return EV_UPSCALE; }
EXPORT int rup_event_release(void) { return EV_RELEASE; }
EXPORT int rup_event_fgprep(void) { return EV_FGPREP; }
EXPORT int rup_event_vrs(void) { return EV_VRS; }

EXPORT void rup_counters(int *dispatched, int *fail, int *error)
{
    *dispatched = 0;
    *fail = failed;
    *error = last_error;
}

/* 1 would mean the present hook is in; there is no swap chain to hook. */
EXPORT int rup_fg_install(void)
{
    say("frame generation: no Direct3D 12 swap chain");
    return 0;
}

EXPORT int rup_vrs_install(void) { return 0; }
EXPORT void rup_vrs_off(void) { }
EXPORT int rup_vrs_passes(void) { return 0; }

EXPORT void rup_fg_counters(int *presents, int *index_reads, int *generated, int *error)
{
    *presents = *index_reads = *generated = 0;
    *error = NO_DEVICE;
}

EXPORT void rup_fg_debug(int *why, float *interval_ms, int *prepared)
{
    *why = NO_DEVICE;
    *interval_ms = 0.0f;
    *prepared = 0;
}

/* NVIDIA frame generation: state -1, can't start; reason 1, no NVIDIA graphics card. */
EXPORT int rup_sl_status(int *why, int *max_multiplier, int *dynamic, int *presented, int *status,
                         int *tagged)
{
    *why = 1;
    *max_multiplier = *dynamic = *presented = *status = *tagged = 0;
    return -1;
}

EXPORT void rup_sl_options(int mode, int multiplier, float target)
{
    (void)mode; (void)multiplier; (void)target;
}

EXPORT void rup_sl_sim_start(uint32_t frame) { (void)frame; }
EXPORT void rup_sl_sim_end(uint32_t frame) { (void)frame; }
EXPORT void rup_sl_dynres(int on, int width, int height) { (void)on; (void)width; (void)height; }

EXPORT void rup_crumbs(int *main_t, int *render_t, int *present_t)
{
    *main_t = *render_t = *present_t = 0;
}

EXPORT void rup_sl_bypass(int on) { (void)on; }
