/* Stand-in for MAME running the arcade ROM with SF2AI's bridge.lua as its autoboot script:
   tools/mame/mame <game> -rompath <dir> -autoboot_script <bridge.lua> [other options ignored]
   runs the stand-in game (game.c) and speaks the bridge line protocol on stdin/stdout, the
   same protocol bridge.lua speaks inside real MAME. It exits when stdin closes.

   Protocol: one command line in, one reply line out. Replies start with '@' (other output
   lines are MAME's own chatter and are skipped by the host).
     (start)                          -> @ready <game>
     run <p1> <p2> <n>                -> @ok <frame>   hold both pads (SF2AI PadButtons bits,
                                                        decimal) for n frames
     read <hexaddr>:<len> [...]       -> @ok <hex>     bytes of the 68000 program space, all
                                                        ranges concatenated
     write <hexaddr> <size> <value>   -> @ok           1 or 2 bytes, big-endian
     save <path>                      -> @ok           write a state file (folders must exist)
     load <path>                      -> @ok           read a state file; takes effect at once
     quit                             -> @ok           then exit
   Any failure answers @error <message>. */
#include "game.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static Game game;   /* one machine per process */
static unsigned long long frame;
static uint8_t state_buf[GAME_STATE_SIZE];

static int mem_ok(unsigned long addr, unsigned long len)
{
    return addr >= GAME_RAM_BASE && len <= GAME_RAM_SIZE && addr - GAME_RAM_BASE + len <= GAME_RAM_SIZE;
}

static void cmd_read(char *args)
{
    static char out[2 * GAME_RAM_SIZE + 8];
    size_t n = 0;
    for (char *tok = strtok(args, " \t"); tok; tok = strtok(NULL, " \t")) {
        char *colon = strchr(tok, ':');
        unsigned long addr = strtoul(tok, NULL, 16), len = colon ? strtoul(colon + 1, NULL, 10) : 1;
        if (!mem_ok(addr, len) || n + 2 * len >= sizeof out) { printf("@error bad range %s\n", tok); return; }
        for (unsigned long i = 0; i < len; i++)
            n += (size_t)sprintf(out + n, "%02x", game.ram[addr - GAME_RAM_BASE + i]);
    }
    out[n] = 0;
    printf("@ok %s\n", out);
}

static void cmd_state(const char *verb, const char *path)
{
    FILE *f = fopen(path, *verb == 's' ? "wb" : "rb");
    if (!f) { printf("@error cannot open %s\n", path); return; }
    int ok;
    if (*verb == 's') {
        game_save(&game, state_buf);
        ok = fwrite(state_buf, 1, GAME_STATE_SIZE, f) == GAME_STATE_SIZE;
    } else {
        size_t n = fread(state_buf, 1, GAME_STATE_SIZE, f);
        ok = game_load(&game, state_buf, n);
    }
    ok = fclose(f) == 0 && ok;
    if (ok) printf("@ok\n"); else printf("@error %s failed: %s\n", verb, path);
}

int main(int argc, char **argv)
{
    const char *name = NULL, *rompath = ".", *script = NULL;
    for (int i = 1; i < argc; i++) {
        if (argv[i][0] != '-') { if (!name) name = argv[i]; continue; }
        const char *o = argv[i] + 1;
        if (i + 1 < argc && !strcmp(o, "rompath")) rompath = argv[++i];
        else if (i + 1 < argc && !strcmp(o, "autoboot_script")) script = argv[++i];
        else if (i + 1 < argc && (!strcmp(o, "video") || !strcmp(o, "sound") || !strcmp(o, "autoboot_delay")))
            i++;
    }
    char rom[4096];
    snprintf(rom, sizeof rom, "%s/%s.zip", rompath, name ? name : "");
    FILE *probe = name && !strcmp(name, "sf2ce") ? fopen(rom, "rb") : NULL;
    if (!probe) { fprintf(stderr, "%s: required files are missing, the machine cannot be run.\n", name ? name : "(none)"); return 1; }
    fclose(probe);
    if (script && !(probe = fopen(script, "r"))) { fprintf(stderr, "cannot open autoboot script %s\n", script); return 1; }
    if (probe && script) fclose(probe);

    game_reset(&game);
    printf("@ready %s\n", name);
    fflush(stdout);
    static char line[8192];
    while (fgets(line, sizeof line, stdin)) {
        line[strcspn(line, "\r\n")] = 0;
        char *args = strchr(line, ' ');
        if (args) *args++ = 0; else args = line + strlen(line);
        if (!strcmp(line, "run")) {
            unsigned p1 = 0, p2 = 0; long n = 0;
            if (sscanf(args, "%u %u %ld", &p1, &p2, &n) != 3 || n < 0) printf("@error usage: run p1 p2 n\n");
            else {
                for (long i = 0; i < n; i++) game_frame(&game, (uint16_t)p1, (uint16_t)p2);
                frame += (unsigned long long)n;
                printf("@ok %llu\n", frame);
            }
        } else if (!strcmp(line, "read")) cmd_read(args);
        else if (!strcmp(line, "write")) {
            unsigned long addr = 0; int size = 0; long v = 0;
            if (sscanf(args, "%lx %d %ld", &addr, &size, &v) != 3 || (size != 1 && size != 2) || !mem_ok(addr, (unsigned long)size))
                printf("@error usage: write hexaddr 1|2 value\n");
            else {
                uint8_t *p = game.ram + (addr - GAME_RAM_BASE);
                if (size == 2) { p[0] = (uint8_t)(v >> 8); p[1] = (uint8_t)v; } else p[0] = (uint8_t)v;
                printf("@ok\n");
            }
        } else if (!strcmp(line, "save") || !strcmp(line, "load")) cmd_state(line, args);
        else if (!strcmp(line, "quit")) { printf("@ok\n"); fflush(stdout); return 0; }
        else printf("@error unknown command %s\n", line);
        fflush(stdout);
    }
    return 0;
}
