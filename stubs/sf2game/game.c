/* Stand-in for the arcade game ROM that MAME and the mame2003-plus libretro core run: a small
   simulation of a two-player arcade fighting game (not a real game engine). All its variables
   live in a 64 KiB work RAM seen at 0xFF0000, at the addresses Config/ram_map.json declares:
   power-on, attract, coins and start, a 2x6 select grid, a challenger, rounds with intro, fight,
   KO and time-out, a built-in P2, a 12-stage ladder, continue, game over and the ending. */
#include "game.h"
#include <string.h>

/* RAM layout: offsets from 0xFF0000 (keep in step with Config/ram_map.json). */
enum {
    R_MODE = 0x00, R_TIMER = 0x01, R_TSUB = 0x02, R_STAGE = 0x03, R_CONT = 0x04, R_BONUS = 0x05,
    R_ENDING = 0x06, R_CREDITS = 0x07, R_PLAYERS = 0x08, R_ROUND = 0x09, R_MTIME = 0x0A,
    R_CLOCK = 0x0C, R_RNG = 0x10, R_PREV = 0x14, R_CONFIRM = 0x1C, R_CURSOR = 0x1E,
    R_CHALLENGE = 0x20, R_ORDER = 0x30,
    P_BASE = 0x100, P_SIZE = 0x80, PROJ_BASE = 0x300, PROJ_SIZE = 0x20
};
/* Fighter block offsets. */
enum {
    F_HP = 0x00, F_X = 0x02, F_Y = 0x04, F_ST = 0x06, F_FACE = 0x07, F_HNB = 0x08, F_REACT = 0x09,
    F_KIND = 0x0A, F_STR = 0x0B, F_STANCE = 0x0C, F_SP = 0x0D, F_AFLAG = 0x0E, F_WINS = 0x0F,
    F_CHAR = 0x10, F_ANIM = 0x11, F_VX = 0x12, F_VY = 0x14, F_HITDONE = 0x16, F_CROUCH = 0x17,
    F_HOLD = 0x18, F_AI = 0x1A, F_AITIME = 0x1B, F_HPOS = 0x1C, F_HIST = 0x20
};
/* Modes: the round_state byte. 0x0A is the fight. */
enum { M_BOOT = 0x00, M_ATTRACT = 0x01, M_SELECT = 0x02, M_VS = 0x04, M_INTRO = 0x08, M_FIGHT = 0x0A,
       M_ROUNDEND = 0x0C, M_MATCHEND = 0x0E, M_CONTINUE = 0x10, M_GAMEOVER = 0x12, M_ENDING = 0x14 };
/* Fighter states, as FighterStateResolver reads them. */
enum { S_NEUTRAL = 0, S_CROUCH = 2, S_AIR = 4, S_TURN = 6, S_GUARD = 8, S_ATTACK = 10, S_SPECIAL = 12,
       S_REACT = 14, S_THROWN = 20 };

#define MAXHP 144
#define GROUND 40
#define LEFT_WALL 294
#define RIGHT_WALL 987
#define ATTACKS (PAD_LP | PAD_MP | PAD_HP | PAD_LK | PAD_MK | PAD_HK)

static const uint8_t GRID[12] = { 0, 1, 2, 3, 10, 11,   /* top row */
                                  4, 5, 6, 7, 8, 9 };   /* bottom row */
static const uint8_t BOSSES[4] = { 10, 11, 9, 8 };

static int r8(const Game *g, int o) { return g->ram[o]; }
static void w8(Game *g, int o, int v) { g->ram[o] = (uint8_t)v; }
static int r16(const Game *g, int o) { return (g->ram[o] << 8) | g->ram[o + 1]; }
static int s16(const Game *g, int o) { return (int16_t)r16(g, o); }
static void w16(Game *g, int o, int v) { g->ram[o] = (uint8_t)(v >> 8); g->ram[o + 1] = (uint8_t)v; }
static uint32_t r32(const Game *g, int o) { return ((uint32_t)r16(g, o) << 16) | (uint32_t)r16(g, o + 2); }
static void w32(Game *g, int o, uint32_t v) { w16(g, o, (int)(v >> 16)); w16(g, o + 2, (int)(v & 0xFFFF)); }
static int abs_i(int v) { return v < 0 ? -v : v; }
static int clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }

static int rnd(Game *g, int n)
{
    uint32_t s = r32(g, R_RNG) * 1103515245u + 12345u;
    w32(g, R_RNG, s);
    return (int)((s >> 16) % (uint32_t)n);
}

static int fb(int side) { return P_BASE + side * P_SIZE; }
static int pb(int slot) { return PROJ_BASE + slot * PROJ_SIZE; }

static void set_mode(Game *g, int m) { w8(g, R_MODE, m); w16(g, R_MTIME, 0); }

static void clear_fighter(Game *g, int side, int keep_char_wins)
{
    int b = fb(side), ch = r8(g, b + F_CHAR), wins = r8(g, b + F_WINS);
    memset(g->ram + b, 0, P_SIZE);
    if (keep_char_wins) { w8(g, b + F_CHAR, ch); w8(g, b + F_WINS, wins); }
}

void game_reset(Game *g)
{
    memset(g->ram, 0, sizeof g->ram);
    w8(g, R_MODE, M_BOOT);
}

/* ---------- rounds and matches ---------- */

static void start_round(Game *g)
{
    for (int i = 0; i < 2; i++) {
        int b = fb(i);
        clear_fighter(g, i, 1);
        w16(g, b + F_HP, MAXHP);
        w16(g, b + F_X, i == 0 ? 580 : 700);
        w16(g, b + F_Y, GROUND);
        w8(g, b + F_FACE, i == 0);
        w8(g, b + F_HPOS, 0);
    }
    memset(g->ram + PROJ_BASE, 0, 2 * PROJ_SIZE);
    w8(g, R_TIMER, 0x99);
    w8(g, R_TSUB, 0);
    set_mode(g, M_INTRO);
}

static void start_match(Game *g)
{
    w8(g, fb(0) + F_WINS, 0);
    w8(g, fb(1) + F_WINS, 0);
    if (r8(g, R_PLAYERS) == 1) w8(g, fb(1) + F_CHAR, r8(g, R_ORDER + r8(g, R_STAGE)));
    w8(g, R_ROUND, 1);
    start_round(g);
}

static void to_vs(Game *g)
{
    w16(g, fb(0) + F_HP, 0);
    w16(g, fb(1) + F_HP, 0);
    w8(g, R_TIMER, 0);
    set_mode(g, M_VS);
}

/* The 1P ladder: the eight fighters of the first row and column ids 0..7 in an order drawn
   from the power-on clock (so the idle time before a game picks the first opponent), then
   the four bosses. */
static void make_ladder(Game *g)
{
    uint32_t seed = r32(g, R_CLOCK);
    seed ^= seed >> 7; seed *= 2654435761u; seed ^= seed >> 13;
    w32(g, R_RNG, seed);
    uint8_t order[8];
    for (int i = 0; i < 8; i++) order[i] = (uint8_t)i;
    for (int i = 7; i > 0; i--) {
        int j = rnd(g, i + 1);
        uint8_t t = order[i]; order[i] = order[j]; order[j] = t;
    }
    for (int i = 0; i < 8; i++) w8(g, R_ORDER + i, order[i]);
    for (int i = 0; i < 4; i++) w8(g, R_ORDER + 8 + i, BOSSES[i]);
    w8(g, R_STAGE, 0);
}

static void game_over(Game *g)
{
    w8(g, R_CONT, 0);
    w8(g, R_ENDING, 0);
    set_mode(g, M_GAMEOVER);
}

/* ---------- fighting ---------- */

static int numpad(int pad, int face)
{
    int fwd = face ? PAD_RIGHT : PAD_LEFT, back = face ? PAD_LEFT : PAD_RIGHT;
    int h = (pad & fwd) ? 2 : (pad & back) ? 0 : 1;
    int v = (pad & PAD_UP) ? 2 : (pad & PAD_DOWN) ? 0 : 1;
    return v * 3 + h + 1;
}

/* True when seq (numpad directions) appears in order within the last 15 frames. */
static int motion(const Game *g, int b, const int *seq, int n)
{
    int pos = r8(g, b + F_HPOS), k = 0;
    for (int i = 15; i > 0 && k < n; i--)
        if (r8(g, b + F_HIST + ((pos - i) & 15)) == seq[k]) k++;
    return k == n;
}

static int holding_back(const Game *g, int b)
{
    int face = r8(g, b + F_FACE), st = r8(g, b + F_ST);
    int back = face ? PAD_LEFT : PAD_RIGHT;
    return (r16(g, b + F_HOLD) & back) && s16(g, b + F_Y) == GROUND
        && (st == S_NEUTRAL || st == S_CROUCH || st == S_GUARD || st == S_TURN);
}

static void damage(Game *g, int d, int dmg)
{
    int hp = s16(g, d + F_HP) - dmg;
    w16(g, d + F_HP, hp <= 0 ? -1 : hp);
}

/* Hit or block the defender d. strength 0/2/4, knock sets a knockdown, chip is block damage. */
static void strike(Game *g, int a, int d, int dmg, int strength, int knock, int chip, int low)
{
    int dir = s16(g, d + F_X) > s16(g, a + F_X) ? 1 : -1;
    int crouching = (r16(g, d + F_HOLD) & PAD_DOWN) != 0;
    if (holding_back(g, d) && !(low && !crouching)) {
        w8(g, d + F_ST, S_REACT); w8(g, d + F_REACT, crouching ? 8 : 6); w8(g, d + F_HNB, 0);
        w8(g, d + F_ANIM, 8 + strength);
        w16(g, d + F_X, clamp(s16(g, d + F_X) + dir * 6, LEFT_WALL, RIGHT_WALL));
        if (chip) damage(g, d, chip);
        return;
    }
    w8(g, d + F_ST, S_REACT); w8(g, d + F_HNB, 1);
    w8(g, d + F_REACT, knock ? 14 : strength >= 4 ? 4 : 2);
    w8(g, d + F_ANIM, knock ? 40 : 12 + strength * 2);
    w8(g, d + F_AFLAG, 0);
    w16(g, d + F_Y, GROUND);
    w16(g, d + F_X, clamp(s16(g, d + F_X) + dir * (knock ? 24 : 10), LEFT_WALL, RIGHT_WALL));
    damage(g, d, dmg);
}

/* Checks an attack of a against d: reach in front of a, vertical overlap. */
static int in_reach(const Game *g, int a, int d, int reach)
{
    int dx = s16(g, d + F_X) - s16(g, a + F_X);
    if (!r8(g, a + F_FACE)) dx = -dx;
    int st = r8(g, d + F_ST);
    return dx >= 0 && dx <= reach && abs_i(s16(g, a + F_Y) - s16(g, d + F_Y)) < 60
        && st != S_THROWN && !(st == S_REACT && r8(g, d + F_REACT) == 14);
}

static void end_attack(Game *g, int b)
{
    w8(g, b + F_ST, (r16(g, b + F_HOLD) & PAD_DOWN) ? S_CROUCH : S_NEUTRAL);
    w8(g, b + F_KIND, 0); w8(g, b + F_STR, 0); w8(g, b + F_STANCE, 0); w8(g, b + F_AFLAG, 0);
    w16(g, b + F_Y, GROUND);
}

static int own_projectile(const Game *g, int side)
{
    for (int s = 0; s < 2; s++)
        if (r8(g, pb(s)) == 1 && r8(g, pb(s) + 0x11) == side) return 1;
    return 0;
}

static void spawn_projectile(Game *g, int side, int b)
{
    for (int s = 0; s < 2; s++) {
        int p = pb(s);
        if (r8(g, p) == 1) continue;
        int dir = r8(g, b + F_FACE) ? 1 : -1;
        memset(g->ram + p, 0, PROJ_SIZE);
        w8(g, p, 1); w16(g, p + 0x02, dir * 4);
        w16(g, p + 0x06, s16(g, b + F_X) + dir * 40); w16(g, p + 0x0A, 70); w8(g, p + 0x11, side);
        return;
    }
}

/* Starts an attack for a free grounded fighter on an attack button edge. */
static void begin_attack(Game *g, int side, int b, int d, int pad, int edge)
{
    int punch = (edge & (PAD_LP | PAD_MP | PAD_HP)) != 0;
    int fwd = r8(g, b + F_FACE) ? PAD_RIGHT : PAD_LEFT;
    static const int QCF[3] = { 2, 3, 6 }, QCB[3] = { 2, 1, 4 }, DP[3] = { 6, 2, 3 };
    int dst = r8(g, d + F_ST);
    int sp = -1;
    if (punch && motion(g, b, DP, 3)) sp = 4;
    else if (punch && motion(g, b, QCF, 3) && !own_projectile(g, side)) sp = 0;
    else if (!punch && motion(g, b, QCB, 3)) sp = 2;
    if (sp >= 0) {
        w8(g, b + F_ST, S_SPECIAL); w8(g, b + F_SP, sp); w8(g, b + F_ANIM, sp == 2 ? 40 : 36);
        w8(g, b + F_HITDONE, 0);
        return;
    }
    if ((edge & (PAD_HP | PAD_HK)) && (pad & fwd) && abs_i(s16(g, d + F_X) - s16(g, b + F_X)) < 45
        && s16(g, d + F_Y) == GROUND && dst != S_REACT && dst != S_THROWN && dst != S_SPECIAL) {
        /* throw: the defender lands on the other side */
        int dir = r8(g, b + F_FACE) ? -1 : 1;
        w8(g, d + F_ST, S_THROWN); w8(g, d + F_ANIM, 30); w8(g, d + F_HNB, 1); w8(g, d + F_REACT, 0);
        w16(g, d + F_X, clamp(s16(g, b + F_X) + dir * 50, LEFT_WALL, RIGHT_WALL));
        damage(g, d, 20);
        w8(g, b + F_ST, S_ATTACK); w8(g, b + F_KIND, punch ? 0 : 2); w8(g, b + F_STR, 4);
        w8(g, b + F_STANCE, 0); w8(g, b + F_ANIM, 24); w8(g, b + F_HITDONE, 1);
        return;
    }
    int str = (edge & (PAD_LP | PAD_LK)) ? 0 : (edge & (PAD_MP | PAD_MK)) ? 2 : 4;
    w8(g, b + F_ST, S_ATTACK); w8(g, b + F_KIND, punch ? 0 : 2); w8(g, b + F_STR, str);
    w8(g, b + F_STANCE, (pad & PAD_DOWN) ? 2 : 0);
    w8(g, b + F_ANIM, 12 + str * 4); w8(g, b + F_HITDONE, 0);
}

static void update_fighter(Game *g, int side, int pad, int edge)
{
    int b = fb(side), d = fb(1 - side);
    int st = r8(g, b + F_ST), anim = r8(g, b + F_ANIM);
    int x = s16(g, b + F_X), y = s16(g, b + F_Y), face = r8(g, b + F_FACE);
    int dir = face ? 1 : -1;
    w16(g, b + F_HOLD, pad);
    int pos = r8(g, b + F_HPOS);
    w8(g, b + F_HIST + (pos & 15), numpad(pad, face));
    w8(g, b + F_HPOS, (pos + 1) & 15);
    if (s16(g, b + F_HP) < 0) return;

    switch (st) {
    case S_REACT: case S_THROWN: case S_TURN:
        if (anim > 0) { w8(g, b + F_ANIM, anim - 1); break; }
        if (st == S_THROWN) { w8(g, b + F_ST, S_REACT); w8(g, b + F_REACT, 14); w8(g, b + F_ANIM, 30); break; }
        w8(g, b + F_ST, S_NEUTRAL); w8(g, b + F_REACT, 0); w8(g, b + F_HNB, 0);
        break;
    case S_AIR: {
        int vy = s16(g, b + F_VY);
        x = clamp(x + s16(g, b + F_VX), LEFT_WALL, RIGHT_WALL); y += vy;
        w16(g, b + F_X, x); w16(g, b + F_VY, vy - 1);
        if ((edge & ATTACKS) && !r8(g, b + F_AFLAG)) {
            w8(g, b + F_AFLAG, 1); w8(g, b + F_HITDONE, 0); w8(g, b + F_STANCE, 1);
            w8(g, b + F_KIND, (edge & (PAD_LP | PAD_MP | PAD_HP)) ? 0 : 2);
            w8(g, b + F_STR, (edge & (PAD_LP | PAD_LK)) ? 0 : (edge & (PAD_MP | PAD_MK)) ? 2 : 4);
        }
        if (r8(g, b + F_AFLAG) && !r8(g, b + F_HITDONE) && in_reach(g, b, d, 70)) {
            int str = r8(g, b + F_STR);
            strike(g, b, d, 8 + str * 3, str, 0, 0, 0);
            w8(g, b + F_HITDONE, 1);
        }
        if (y <= GROUND) { w16(g, b + F_Y, GROUND); end_attack(g, b); }
        else w16(g, b + F_Y, y);
        break;
    }
    case S_ATTACK: {
        int str = r8(g, b + F_STR), kind = r8(g, b + F_KIND), len = 12 + str * 4;
        if (!r8(g, b + F_HITDONE) && anim <= len - 4 && anim >= len - 7
            && in_reach(g, b, d, 55 + str * 8 + (kind == 2 ? 10 : 0))) {
            int sweep = kind == 2 && str == 4 && r8(g, b + F_STANCE) == 2;
            strike(g, b, d, (kind == 2 ? 8 : 6) + str * 3, str, sweep, 0, r8(g, b + F_STANCE) == 2);
            w8(g, b + F_HITDONE, 1);
        }
        if (anim > 1) w8(g, b + F_ANIM, anim - 1); else end_attack(g, b);
        break;
    }
    case S_SPECIAL: {
        int sp = r8(g, b + F_SP), t = 40 - anim;
        if (sp == 0 && anim == 26) spawn_projectile(g, side, b);
        if (sp == 2) {
            w16(g, b + F_Y, anim > 4 ? GROUND + 30 : GROUND);
            w16(g, b + F_X, clamp(x + dir * 3, LEFT_WALL, RIGHT_WALL));
            if (anim % 8 == 0) w8(g, b + F_HITDONE, 0);
            if (!r8(g, b + F_HITDONE) && in_reach(g, b, d, 60)) { strike(g, b, d, 8, 2, 0, 2, 0); w8(g, b + F_HITDONE, 1); }
        }
        if (sp == 4) {
            w16(g, b + F_Y, GROUND + (t < 18 ? t * 4 : (36 - t) * 4 > 0 ? (36 - t) * 4 : 0));
            if (t < 12 && !r8(g, b + F_HITDONE) && in_reach(g, b, d, 50)) { strike(g, b, d, 22, 4, 1, 3, 0); w8(g, b + F_HITDONE, 1); }
        }
        if (anim > 1) w8(g, b + F_ANIM, anim - 1); else end_attack(g, b);
        break;
    }
    default: { /* neutral, crouch, guard: free to act */
        int back = face ? PAD_LEFT : PAD_RIGHT, dst = r8(g, d + F_ST);
        if (edge & ATTACKS) { begin_attack(g, side, b, d, pad, edge); break; }
        if (pad & PAD_UP) {
            w8(g, b + F_ST, S_AIR); w16(g, b + F_VY, 11);
            w16(g, b + F_VX, (pad & PAD_RIGHT) ? 3 : (pad & PAD_LEFT) ? -3 : 0);
            w16(g, b + F_Y, GROUND + 11);
            break;
        }
        int threat = dst == S_ATTACK || dst == S_SPECIAL || r8(g, d + F_AFLAG) || own_projectile(g, 1 - side);
        if ((pad & back) && threat) { w8(g, b + F_ST, S_GUARD); w8(g, b + F_CROUCH, (pad & PAD_DOWN) != 0); break; }
        w8(g, b + F_CROUCH, 0);
        if (pad & PAD_DOWN) { w8(g, b + F_ST, S_CROUCH); break; }
        w8(g, b + F_ST, S_NEUTRAL);
        if (pad & PAD_RIGHT) x += 2; else if (pad & PAD_LEFT) x -= 2;
        w16(g, b + F_X, clamp(x, LEFT_WALL, RIGHT_WALL));
    }
    }
}

static void update_projectiles(Game *g)
{
    for (int s = 0; s < 2; s++) {
        int p = pb(s);
        if (r8(g, p) != 1) continue;
        int x = s16(g, p + 0x06) + s16(g, p + 0x02), owner = r8(g, p + 0x11);
        w16(g, p + 0x06, x);
        if (x < LEFT_WALL || x > RIGHT_WALL) { w8(g, p, 0); continue; }
        int q = pb(1 - s);
        if (r8(g, q) == 1 && r8(g, q + 0x11) != owner && abs_i(s16(g, q + 0x06) - x) < 16) {
            w8(g, p, 0); w8(g, q, 0); continue;
        }
        int d = fb(1 - owner), st = r8(g, d + F_ST);
        if (abs_i(s16(g, d + F_X) - x) < 24 && s16(g, d + F_Y) < GROUND + 25 && st != S_THROWN
            && s16(g, d + F_HP) >= 0) {
            strike(g, fb(owner), d, 12, 2, 0, 2, 0);
            w8(g, p, 0);
        }
    }
}

/* Keeps the fighters apart and facing each other. */
static void settle(Game *g)
{
    int a = fb(0), b = fb(1);
    int xa = s16(g, a + F_X), xb = s16(g, b + F_X);
    if (s16(g, a + F_Y) == GROUND && s16(g, b + F_Y) == GROUND && abs_i(xa - xb) < 36) {
        int push = (36 - abs_i(xa - xb) + 1) / 2, dir = xa <= xb ? -1 : 1;
        xa = clamp(xa + dir * push, LEFT_WALL, RIGHT_WALL);
        xb = clamp(xb - dir * push, LEFT_WALL, RIGHT_WALL);
        w16(g, a + F_X, xa); w16(g, b + F_X, xb);
    }
    for (int i = 0; i < 2; i++) {
        int f = fb(i), st = r8(g, f + F_ST);
        int want = i == 0 ? xa < xb : xb < xa;
        if (xa == xb || want == r8(g, f + F_FACE)) continue;
        if (st == S_NEUTRAL || st == S_CROUCH || st == S_GUARD) {
            w8(g, f + F_FACE, want);
            if (st == S_NEUTRAL) { w8(g, f + F_ST, S_TURN); w8(g, f + F_ANIM, 3); }
        }
    }
}

/* The built-in P2 of a 1P game: walks in, pokes now and then, blocks rarely. */
static int cpu_pad(Game *g)
{
    int b = fb(1), a = fb(0);
    int face = r8(g, b + F_FACE), fwd = face ? PAD_RIGHT : PAD_LEFT, back = face ? PAD_LEFT : PAD_RIGHT;
    int t = r8(g, b + F_AITIME), act = r8(g, b + F_AI), first = 0;
    if (t == 0) {
        int dist = abs_i(s16(g, a + F_X) - s16(g, b + F_X)), ast = r8(g, a + F_ST);
        int r = rnd(g, 100), stage = r8(g, R_STAGE);
        first = 1;
        if ((ast == S_ATTACK || ast == S_SPECIAL) && dist < 110 && r < 15 + stage * 2) { act = 2; t = 14; }
        else if (dist > 50) { act = r < 85 ? 1 : 0; t = 10 + rnd(g, 20); }
        else if (r < 12 + stage) { act = 3 + rnd(g, 6); t = 20; }
        else if (r < 20) { act = 5; t = 16; }
        else { act = 0; t = 12 + rnd(g, 30); }
    }
    w8(g, b + F_AITIME, t - 1);
    w8(g, b + F_AI, act);
    switch (act) {
    case 1: return fwd;
    case 2: return back;
    case 3: return first ? PAD_LP : 0;
    case 4: return first ? PAD_MK : 0;
    case 5: return back;
    case 6: return first ? PAD_HP : 0;
    case 7: return first ? (PAD_DOWN | PAD_LK) : PAD_DOWN;
    case 8: return first ? PAD_MP : 0;
    default: return 0;
    }
}

static void fight(Game *g, int pad1, int pad2, int e1, int e2)
{
    update_fighter(g, 0, pad1, e1);
    update_fighter(g, 1, pad2, e2);
    update_projectiles(g);
    settle(g);
    int h1 = s16(g, fb(0) + F_HP), h2 = s16(g, fb(1) + F_HP);
    int tsub = r8(g, R_TSUB) + 1, timer = r8(g, R_TIMER);
    if (tsub >= 60 && timer > 0) {
        int v = (timer >> 4) * 10 + (timer & 15) - 1;
        timer = ((v / 10) << 4) | (v % 10);
        w8(g, R_TIMER, timer);
        tsub = 0;
    }
    w8(g, R_TSUB, tsub);
    if (h1 <= 0 || h2 <= 0 || timer == 0) {
        if (h1 <= 0) w16(g, fb(0) + F_HP, -1);
        if (h2 <= 0) w16(g, fb(1) + F_HP, -1);
        if (h1 >= h2) w8(g, fb(0) + F_WINS, r8(g, fb(0) + F_WINS) + 1);
        if (h2 >= h1) w8(g, fb(1) + F_WINS, r8(g, fb(1) + F_WINS) + 1);
        set_mode(g, M_ROUNDEND);
    }
}

/* ---------- the frame ---------- */

static void select_side(Game *g, int side, int edge)
{
    if (r8(g, R_CONFIRM + side)) return;
    int c = r8(g, R_CURSOR + side), row = c / 6, col = c % 6;
    if (edge & (PAD_UP | PAD_DOWN)) row ^= 1;
    if (edge & PAD_RIGHT) col = (col + 1) % 6;
    if (edge & PAD_LEFT) col = (col + 5) % 6;
    c = row * 6 + col;
    w8(g, R_CURSOR + side, c);
    w8(g, fb(side) + F_CHAR, GRID[c]);
    if (edge & ATTACKS) w8(g, R_CONFIRM + side, 1);
}

void game_frame(Game *g, uint16_t pad1, uint16_t pad2)
{
    int mode = r8(g, R_MODE), t = r16(g, R_MTIME) + 1;
    w16(g, R_MTIME, t);
    w32(g, R_CLOCK, r32(g, R_CLOCK) + 1);
    if (mode == M_FIGHT && r8(g, R_PLAYERS) == 1) pad2 = (uint16_t)cpu_pad(g);
    int e1 = pad1 & ~r16(g, R_PREV), e2 = pad2 & ~r16(g, R_PREV + 2);
    w16(g, R_PREV, pad1);
    w16(g, R_PREV + 2, pad2);
    int credits = r8(g, R_CREDITS);
    if (mode != M_BOOT && ((e1 | e2) & PAD_COIN) && credits < 9) w8(g, R_CREDITS, ++credits);
    int solo = r8(g, R_PLAYERS) == 1 && !r8(g, R_CHALLENGE);

    switch (mode) {
    case M_BOOT:
        if (t >= 300) set_mode(g, M_ATTRACT);
        break;
    case M_ATTRACT:
        if ((e1 & PAD_START) && credits > 0) {
            w8(g, R_CREDITS, credits - 1);
            clear_fighter(g, 0, 0); clear_fighter(g, 1, 0);
            w8(g, R_PLAYERS, 1); w8(g, R_CHALLENGE, 0); w8(g, R_STAGE, 0);
            w8(g, R_CONFIRM, 0); w8(g, R_CONFIRM + 1, 0);
            w8(g, R_CURSOR, 0); w8(g, R_CURSOR + 1, 5);
            w8(g, fb(0) + F_CHAR, GRID[0]);
            set_mode(g, M_SELECT);
        }
        break;
    case M_SELECT:
        if (solo && (e2 & PAD_START) && credits > 0) {   /* a challenger joins the select screen */
            w8(g, R_CREDITS, credits - 1); w8(g, R_CHALLENGE, 1); w8(g, R_CONFIRM + 1, 0);
            break;
        }
        if (t <= 20) break;
        select_side(g, 0, e1);
        if (r8(g, R_CHALLENGE)) select_side(g, 1, e2);
        if (solo && r8(g, R_CONFIRM)) { make_ladder(g); to_vs(g); }
        else if (!solo && r8(g, R_CONFIRM) && r8(g, R_CONFIRM + 1)) { w8(g, R_PLAYERS, 2); to_vs(g); }
        break;
    case M_VS:
        if (solo && (e2 & PAD_START) && credits > 0 && r8(g, R_STAGE) == 0) {
            w8(g, R_CREDITS, credits - 1); w8(g, R_CHALLENGE, 1);
            w8(g, R_CONFIRM, 0); w8(g, R_CONFIRM + 1, 0);
            w8(g, fb(1) + F_CHAR, GRID[r8(g, R_CURSOR + 1)]);
            set_mode(g, M_SELECT);
        } else if (t >= 120) start_match(g);
        break;
    case M_INTRO:
        if (t >= 120) set_mode(g, M_FIGHT);
        break;
    case M_FIGHT:
        fight(g, pad1, pad2, e1, e2);
        break;
    case M_ROUNDEND:
        if (t < 150) break;
        if (r8(g, fb(0) + F_WINS) >= 2 || r8(g, fb(1) + F_WINS) >= 2) set_mode(g, M_MATCHEND);
        else { w8(g, R_ROUND, r8(g, R_ROUND) + 1); start_round(g); }
        break;
    case M_MATCHEND:
        if (t < 120) break;
        if (r8(g, R_PLAYERS) == 2) game_over(g);
        else if (r8(g, fb(0) + F_WINS) >= 2 && r8(g, fb(1) + F_WINS) < 2) {
            int stage = r8(g, R_STAGE) + 1;
            if (stage >= 12) { w8(g, R_ENDING, 1); set_mode(g, M_ENDING); }
            else { w8(g, R_STAGE, stage); to_vs(g); }
        } else { w8(g, R_CONT, 9); set_mode(g, M_CONTINUE); }
        break;
    case M_CONTINUE:
        if ((e1 & PAD_START) && credits > 0) {
            w8(g, R_CREDITS, credits - 1); w8(g, R_CONT, 0); to_vs(g);
        } else if (t % 60 == 0) {
            int c = r8(g, R_CONT) - 1;
            w8(g, R_CONT, c);
            if (c <= 0) game_over(g);
        }
        break;
    case M_ENDING:
        if (t >= 900) game_over(g);
        break;
    case M_GAMEOVER:
        if (t >= 180) {
            clear_fighter(g, 0, 0); clear_fighter(g, 1, 0);
            w8(g, R_TIMER, 0); w8(g, R_STAGE, 0); w8(g, R_PLAYERS, 0); w8(g, R_CHALLENGE, 0);
            set_mode(g, M_ATTRACT);
        }
        break;
    }
}

/* ---------- save states ---------- */

void game_save(const Game *g, uint8_t *out)
{
    memcpy(out, "SF2S\0\0\0\1", 8);
    memcpy(out + 8, g->ram, GAME_RAM_SIZE);
}

int game_load(Game *g, const uint8_t *in, size_t size)
{
    if (size < GAME_STATE_SIZE || memcmp(in, "SF2S\0\0\0\1", 8) != 0) return 0;
    memcpy(g->ram, in + 8, GAME_RAM_SIZE);
    return 1;
}
