/* Stand-in for the mame2003-plus libretro core running the arcade ROM: the stand-in game
   (game.c) behind the libretro API (RETRO_API_VERSION 1). Work RAM is RETRO_MEMORY_SYSTEM_RAM
   (64 KiB, byte i = 68000 address 0xFF0000 + i, big-endian words); the picture is one blank
   384x224 XRGB8888 frame (then dupes), the sound is silence. Pads map as the host's
   LibretroEmulator does: d-pad, SELECT = coin, START, Y X L = LP MP HP, B A R = LK MK HK.
   Only the few libretro declarations used are written out below. */
#include "game.h"
#include <stdbool.h>
#include <stdio.h>
#include <string.h>

#define RETRO_API __attribute__((visibility("default")))
#define ENV_GET_CAN_DUPE 3
#define ENV_SET_PIXEL_FORMAT 10
#define PIXEL_XRGB8888 1
#define DEVICE_JOYPAD 1
#define MEMORY_SYSTEM_RAM 2
#define WIDTH 384
#define HEIGHT 224
#define FPS 59.637
#define RATE 48000.0
#define SAMPLES 805

struct retro_system_info { const char *library_name, *library_version, *valid_extensions; bool need_fullpath, block_extract; };
struct retro_game_geometry { unsigned base_width, base_height, max_width, max_height; float aspect_ratio; };
struct retro_system_timing { double fps, sample_rate; };
struct retro_system_av_info { struct retro_game_geometry geometry; struct retro_system_timing timing; };
struct retro_game_info { const char *path; const void *data; size_t size; const char *meta; };
typedef bool (*env_fn)(unsigned, void *);
typedef void (*video_fn)(const void *, unsigned, unsigned, size_t);
typedef void (*audio_fn)(int16_t, int16_t);
typedef size_t (*audio_batch_fn)(const int16_t *, size_t);
typedef void (*poll_fn)(void);
typedef int16_t (*input_fn)(unsigned, unsigned, unsigned, unsigned);

/* One core per loaded library, as the libretro API implies. */
static Game game;
static env_fn env;
static video_fn video;
static audio_fn audio;
static audio_batch_fn audio_batch;
static poll_fn poll_input;
static input_fn input;
static bool frame_sent;
static const uint32_t blank[WIDTH * HEIGHT];
static const int16_t silence[SAMPLES * 2];

/* libretro joypad id per PadButtons bit (Up, Down, Left, Right, LP, MP, HP, LK, MK, HK, Coin, Start). */
static const unsigned PAD_IDS[12] = { 4, 5, 6, 7, 1, 9, 10, 0, 8, 11, 2, 3 };

RETRO_API unsigned retro_api_version(void) { return 1; }
RETRO_API void retro_set_environment(env_fn cb) { env = cb; }
RETRO_API void retro_set_video_refresh(video_fn cb) { video = cb; }
RETRO_API void retro_set_audio_sample(audio_fn cb) { audio = cb; }
RETRO_API void retro_set_audio_sample_batch(audio_batch_fn cb) { audio_batch = cb; }
RETRO_API void retro_set_input_poll(poll_fn cb) { poll_input = cb; }
RETRO_API void retro_set_input_state(input_fn cb) { input = cb; }
RETRO_API void retro_init(void) { game_reset(&game); }
RETRO_API void retro_deinit(void) {}
RETRO_API void retro_set_controller_port_device(unsigned port, unsigned device) { (void)port; (void)device; }
RETRO_API void retro_reset(void) { game_reset(&game); frame_sent = false; }
RETRO_API unsigned retro_get_region(void) { return 0; }

RETRO_API void retro_get_system_info(struct retro_system_info *info)
{
    info->library_name = "MAME 2003-Plus (stand-in)";
    info->library_version = "sf2game 1";
    info->valid_extensions = "zip";
    info->need_fullpath = true;
    info->block_extract = true;
}

RETRO_API void retro_get_system_av_info(struct retro_system_av_info *info)
{
    info->geometry = (struct retro_game_geometry){ WIDTH, HEIGHT, WIDTH, HEIGHT, 4.0f / 3.0f };
    info->timing = (struct retro_system_timing){ FPS, RATE };
}

RETRO_API bool retro_load_game(const struct retro_game_info *info)
{
    if (!info || !info->path) return false;
    FILE *f = fopen(info->path, "rb");   /* the ROM set must be there, as for the real core */
    if (!f) return false;
    fclose(f);
    unsigned fmt = PIXEL_XRGB8888;
    if (env) env(ENV_SET_PIXEL_FORMAT, &fmt);
    game_reset(&game);
    frame_sent = false;
    return true;
}

RETRO_API bool retro_load_game_special(unsigned type, const struct retro_game_info *info, size_t n)
{ (void)type; (void)info; (void)n; return false; }
RETRO_API void retro_unload_game(void) {}

RETRO_API void retro_run(void)
{
    uint16_t pads[2] = { 0, 0 };
    if (poll_input) poll_input();
    for (unsigned port = 0; port < 2 && input; port++)
        for (int b = 0; b < 12; b++)
            if (input(port, DEVICE_JOYPAD, 0, PAD_IDS[b])) pads[port] |= (uint16_t)(1u << b);
    game_frame(&game, pads[0], pads[1]);
    bool dupe = false;
    if (frame_sent && env) env(ENV_GET_CAN_DUPE, &dupe);
    if (video) video(dupe ? NULL : blank, WIDTH, HEIGHT, WIDTH * 4);
    frame_sent = true;
    if (audio_batch) audio_batch(silence, SAMPLES);
}

RETRO_API size_t retro_serialize_size(void) { return GAME_STATE_SIZE; }
RETRO_API bool retro_serialize(void *data, size_t size)
{
    if (size < GAME_STATE_SIZE) return false;
    game_save(&game, data);
    return true;
}
RETRO_API bool retro_unserialize(const void *data, size_t size) { return game_load(&game, data, size) != 0; }
RETRO_API void retro_cheat_reset(void) {}
RETRO_API void retro_cheat_set(unsigned i, bool on, const char *code) { (void)i; (void)on; (void)code; }

RETRO_API void *retro_get_memory_data(unsigned id) { return id == MEMORY_SYSTEM_RAM ? game.ram : NULL; }
RETRO_API size_t retro_get_memory_size(unsigned id) { return id == MEMORY_SYSTEM_RAM ? GAME_RAM_SIZE : 0; }
