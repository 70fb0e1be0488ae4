using System;

namespace SF2AI.Core
{
    /// <summary>Which phase of a match the ROM is in, judged from the RAM fields.</summary>
    public enum GamePhase
    {
        Unknown,      // fields not mapped, or no game_phase rule
        Fight,        // a round in progress
        Continue,     // the CONTINUE? countdown
        Bonus,        // a bonus stage
        Ending,       // the ending flag is set
        Other,        // intro / round-start / round-end / win / dialog — neither gate matched
    }

    /// <summary>One fighter's slice of the ROM: only fields actually present in RAM are non-zero.</summary>
    [Serializable]
    public struct PlayerState
    {
        public int Health;
        public int X;
        public int Y;
        public int State;
        public int RoundWins;
        public int CharId;
        public bool FacingRight;
        public bool HitNotBlocked;      // state 14 with a reaction other than 6 or 8
        public int Reaction;            // reaction byte, raw
        public int AtkKind;             // raw
        public int AtkStrength;         // raw
        public int AtkStance;           // raw
        public int SpecialId;           // raw
        public bool AttackFlag;         // attack_flag == 1
        public bool JumpAttack => State == PlayerStates.Jump && AttackFlag;
    }

    /// <summary>
    /// One frame's worth of RAM, after ram_map decoding.
    /// A field is only meaningful where its bit is set in Valid.
    /// </summary>
    [Serializable]
    public struct GameState
    {
        public long Frame;
        public PlayerState P1;
        public PlayerState P2;
        public int RoundTimer;          // seconds, counts down from 99
        public int Stage;
        public int ContinueCount;       // 1…9 while the continue countdown is up
        public int RoundState;          // the one-byte round machine, or -1 where the ROM lacks it
        public int BonusStage;          // 0 fighting, 1 the bonus game
        public int EndingFlag;          // 1 on the ending
        public int BonusProgress;
        public GamePhase Phase;
        public int MaxHealth;
        public GameStateFields Valid;

        public ProjectileState Proj0;
        public ProjectileState Proj1;
        public int StageLeft, StageRight;

        /// <summary>
        /// Any slot other than 0 returns Proj1.
        /// </summary>
        public ProjectileState Projectile(int slot) => slot == 0 ? Proj0 : Proj1;

        /// <summary>
        /// True only when every bit of f is set, so several flags together ask that all are mapped.
        /// </summary>
        public bool Has(GameStateFields f) => (Valid & f) == f;

        /// <summary>Horizontal gap between P1 and P2; 0 when positions are unknown.</summary>
        public int Distance => Has(GameStateFields.P1X | GameStateFields.P2X) ? Math.Abs(P2.X - P1.X) : 0;

        /// <summary>
        /// Index 0 gives P1; any other value gives P2.
        /// </summary>
        public PlayerState Player(int index) => index == 0 ? P1 : P2;

        public override string ToString() =>
            $"f{Frame} P1(hp {P1.Health} x {P1.X} y {P1.Y} st {P1.State}) " +
            $"P2(hp {P2.Health} x {P2.X} y {P2.Y} st {P2.State}) t {RoundTimer} stage {Stage} {Phase}";
    }

    /// <summary>Reads a <see cref="GameState"/> from any <see cref="IMemoryReader"/> using a <see cref="RamMap"/>.</summary>
    public sealed class GameStateReader
    {
        readonly RamMap _map;
        public GameStateReader(RamMap map) => _map = map;
        public RamMap Map => _map;

        /// <summary>
        /// Unmapped fields read 0 and leave their Valid bit clear, so check Has before trusting a
        /// 0.
        /// </summary>
        public GameState Read(IMemoryReader mem, long frame)
        {
            var s = new GameState { Frame = frame };
            s.P1.Health = Get(mem, "p1_health", GameStateFields.P1Health, ref s.Valid);
            s.P2.Health = Get(mem, "p2_health", GameStateFields.P2Health, ref s.Valid);
            s.P1.X = Get(mem, "p1_x", GameStateFields.P1X, ref s.Valid);
            s.P1.Y = Get(mem, "p1_y", GameStateFields.P1Y, ref s.Valid);
            s.P2.X = Get(mem, "p2_x", GameStateFields.P2X, ref s.Valid);
            s.P2.Y = Get(mem, "p2_y", GameStateFields.P2Y, ref s.Valid);
            s.P1.State = Get(mem, "p1_state", GameStateFields.P1State, ref s.Valid);
            s.P2.State = Get(mem, "p2_state", GameStateFields.P2State, ref s.Valid);
            s.RoundTimer = Get(mem, "round_timer", GameStateFields.RoundTimer, ref s.Valid);
            s.P1.RoundWins = Get(mem, "p1_round_wins", GameStateFields.P1RoundWins, ref s.Valid);
            s.P2.RoundWins = Get(mem, "p2_round_wins", GameStateFields.P2RoundWins, ref s.Valid);
            s.P1.CharId = Get(mem, "p1_char_id", GameStateFields.P1CharId, ref s.Valid);
            s.P2.CharId = Get(mem, "p2_char_id", GameStateFields.P2CharId, ref s.Valid);
            s.Stage = Get(mem, "stage", GameStateFields.Stage, ref s.Valid);
            s.BonusProgress = Get(mem, "bonus_progress", GameStateFields.BonusProgress, ref s.Valid);
            // Both sides are scaled by the p1_health field's Max. It is 0 when unmapped, which
            // keeps Phase at Unknown.
            s.MaxHealth = _map["p1_health"]?.Max ?? 0;

            // Must follow the State reads above, because HitNotBlocked is derived from State.
            if (ReadCombat(mem, "p1_", ref s.P1)) s.Valid |= GameStateFields.P1Combat;
            if (ReadCombat(mem, "p2_", ref s.P2)) s.Valid |= GameStateFields.P2Combat;

            // Only two slots are read, and the Projectiles bit means both were.
            if (_map.ProjectileSlots >= 2)
            {
                s.Proj0 = ReadProjectile(mem, 0);
                s.Proj1 = ReadProjectile(mem, 1);
                s.Valid |= GameStateFields.Projectiles;
            }
            // Copied from the map on every read, not taken from RAM.
            s.StageLeft = _map.StageLeft;
            s.StageRight = _map.StageRight;

            // The phase channels: continue count, round state, bonus stage, ending flag.
            var cc = _map["continue_count"];
            // The phase channels are raw bytes, not passed through Decode. ContinueCount stays 0
            // when unmapped.
            if (cc != null && cc.IsKnown) s.ContinueCount = mem.Read8(cc.Address.Value);
            var rs = _map["round_state"];
            // -1 marks an unmapped round machine, which the fight test accepts.
            s.RoundState = rs == null || !rs.IsKnown ? -1 : mem.Read8(rs.Address.Value);
            var bs = _map["bonus_stage"];
            s.BonusStage = bs == null || !bs.IsKnown ? 0 : mem.Read8(bs.Address.Value);
            var ef = _map["ending_flag"];
            s.EndingFlag = ef == null || !ef.IsKnown ? 0 : mem.Read8(ef.Address.Value);
            s.Phase = EvaluatePhase(in s);
            if (s.Phase != GamePhase.Unknown) s.Valid |= GameStateFields.Phase;
            return s;
        }

        /// <summary>
        /// Judged only when both healths, the timer and a max health are known and the map carries
        /// a game_phase rule. Order: ending, continue countdown, bonus stage, then the fight test.
        /// </summary>
        GamePhase EvaluatePhase(in GameState s)
        {
            // Returns Unknown unless both healths, the timer and a max health are present and a
            // game_phase rule exists.
            if (!(s.Has(GameStateFields.P1Health | GameStateFields.P2Health | GameStateFields.RoundTimer) && s.MaxHealth > 0)
                || _map["game_phase"]?.Rule == null) return GamePhase.Unknown;
            // Ending outranks a continue count, which outranks the bonus flag.
            if (s.EndingFlag == 1) return GamePhase.Ending;
            // Counts of 1 to 9 only matter when continue_count is mapped.
            if (_map.IsKnown("continue_count") && s.ContinueCount >= 1 && s.ContinueCount <= 9) return GamePhase.Continue;
            if (s.BonusStage == 1) return GamePhase.Bonus;
            var fight = s.RoundTimer >= 0 && s.RoundTimer <= 99;        // the sentinel 255 excluded
            // Needs round state 10 (or unmapped), a timer of 0–99 and both healths within
            // 0..MaxHealth. With MaxHealth 144, a health of 200 gives Other.
            if ((s.RoundState < 0 || s.RoundState == RamMap.RoundStateFighting) && fight && s.P1.Health >= 0 && s.P1.Health <= s.MaxHealth
                && s.P2.Health >= 0 && s.P2.Health <= s.MaxHealth) return GamePhase.Fight;
            return GamePhase.Other;
        }

        /// <summary>Fields that must all be mapped before a side's combat slice is read.</summary>
        static readonly string[] CombatFields =
            { "facing_right", "hit_not_blocked", "reaction", "atk_kind", "atk_strength", "atk_stance", "special_id" };

        bool ReadCombat(IMemoryReader mem, string prefix, ref PlayerState p)
        {
            // All seven fields must be mapped, or the side keeps zeroed combat values and gets no
            // combat bit.
            foreach (var f in CombatFields) if (!_map.IsKnown(prefix + f)) return false;
            p.FacingRight = Raw(mem, prefix + "facing_right") != 0;
            p.Reaction = Raw(mem, prefix + "reaction");
            p.HitNotBlocked = p.State == PlayerStates.Hit && p.Reaction != 6 && p.Reaction != 8;
            p.AtkKind = Raw(mem, prefix + "atk_kind");
            p.AtkStrength = Raw(mem, prefix + "atk_strength");
            p.AtkStance = Raw(mem, prefix + "atk_stance");
            p.SpecialId = Raw(mem, prefix + "special_id");
            // attack_flag is outside CombatFields. When it is unmapped, Raw returns 0 and
            // AttackFlag stays false.
            p.AttackFlag = Raw(mem, prefix + "attack_flag") == 1;
            return true;
        }

        ProjectileState ReadProjectile(IMemoryReader mem, int slot) => new ProjectileState
        {
            Alive = Raw(mem, RamMap.Proj(slot, "alive")) == 1,
            X = Raw(mem, RamMap.Proj(slot, "x")),
            Y = Raw(mem, RamMap.Proj(slot, "y")),
            Owner = Raw(mem, RamMap.Proj(slot, "owner")),
        };

        /// <summary>
        /// Like Get but sets no Valid bit; unmapped names read 0.
        /// </summary>
        int Raw(IMemoryReader mem, string name)
        {
            var f = _map[name];
            if (f == null || !f.IsKnown) return 0;
            // Two-byte fields use Read16, and all others read one byte, before decoding.
            return RamMap.Decode(f, f.Size == 2 ? mem.Read16(f.Address.Value) : mem.Read8(f.Address.Value));
        }

        int Get(IMemoryReader mem, string name, GameStateFields flag, ref GameStateFields valid)
        {
            var f = _map[name];
            if (f == null || !f.IsKnown) return 0;
            valid |= flag;
            int raw = f.Size == 2 ? mem.Read16(f.Address.Value) : mem.Read8(f.Address.Value);
            return RamMap.Decode(f, raw);
        }
    }
}
