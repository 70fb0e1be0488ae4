/* Stand-in for the arcade game ROM that MAME and the mame2003-plus libretro core run: the
   interface of a small two-player fighting game simulation (game.c). Every variable of the
   game lives in one 64 KiB work RAM that the 68000 sees at 0xFF0000 (big-endian words), so
   a save state is that RAM and nothing else. */
#ifndef SF2GAME_H
#define SF2GAME_H
#include <stdint.h>
#include <stddef.h>

#define GAME_RAM_BASE 0xFF0000u
#define GAME_RAM_SIZE 0x10000u
/* State file: "SF2S" + 4 bytes of version, then the RAM. */
#define GAME_STATE_SIZE (8u + GAME_RAM_SIZE)

/* Pad bits, the same as SF2AI.Core.PadButtons (absolute screen directions). */
enum { PAD_UP = 1, PAD_DOWN = 2, PAD_LEFT = 4, PAD_RIGHT = 8, PAD_LP = 16, PAD_MP = 32, PAD_HP = 64,
       PAD_LK = 128, PAD_MK = 256, PAD_HK = 512, PAD_COIN = 1024, PAD_START = 2048 };

typedef struct { uint8_t ram[GAME_RAM_SIZE]; } Game;

void game_reset(Game *g);                               /* power-on */
void game_frame(Game *g, uint16_t pad1, uint16_t pad2); /* one video frame */
void game_save(const Game *g, uint8_t *out);            /* GAME_STATE_SIZE bytes */
int game_load(Game *g, const uint8_t *in, size_t size); /* 1 on success */
#endif
