namespace SF2AI.Core
{
    /// <summary>
    /// The policy's eyes — one 38-float vector per player per decision, built from GameState.
    /// Everything is scaled to roughly [0,1] or [-1,1]; fields whose RAM source is unknown read 0.
    /// </summary>
    public static class ObservationEncoder
    {
        public const int StateSlots = 6;     // state codes 0,4,8,10,14,other
        public const int Characters = 12;
        /// <summary>2 health + 4 position + 12 state one-hots + timer + 2 wins + stage + side + 12 opponent character + 2 phase + 1 bias.</summary>
        public const int Size = 38;

        /// <summary>Replace every NaN/Inf in an observation with 0 and return how many were found.</summary>
        public static int Sanitize(float[] o)
        {
            int bad = 0;
            for (int k = 0; k < o.Length; k++)
                if (float.IsNaN(o[k]) || float.IsInfinity(o[k])) { o[k] = 0f; bad++; }
            return bad;
        }

        /// <summary>
        /// Fill one agent's observation, perspective player 0 or 1.
        /// `at` = output OFFSET, so a caller can pack this into a larger buffer with no scratch array and no copy.
        /// </summary>
        public static void Encode(in GameState s, int player, float[] o, int at = 0)
        {
            var me = s.Player(player);
            var opp = s.Player(1 - player);
            // 144 stands in as max health when the map gives none.
            float maxHp = s.MaxHealth > 0 ? s.MaxHealth : 144f;
            // Exactly Size floats are written from at onward, so o needs at least at + 38
            // elements.
            int i = at;
            o[i++] = Clamp01(me.Health / maxHp);
            o[i++] = Clamp01(opp.Health / maxHp);
            bool pos = s.Has(GameStateFields.P1X | GameStateFields.P2X);
            // Signed gap toward the opponent: opp.X - me.X = 200 gives 0.5, clamped at ±400.
            o[i++] = pos ? Clamp((opp.X - me.X) / 400f, -1f, 1f) : 0f;
            o[i++] = pos ? Clamp01(me.X / 1024f) : 0f;
            bool world = s.Has(GameStateFields.P1Y | GameStateFields.P2Y);
            // Y = 90 gives 0.5, and Y = 40 gives 0.
            o[i++] = world ? Clamp((me.Y - 40) / 100f, -1f, 1f) : 0f;    // a world offset, not a screen height
            o[i++] = world ? Clamp((opp.Y - 40) / 100f, -1f, 1f) : 0f;
            i = OneHotState(me.State, s.Has(GameStateFields.P1State), o, i);
            i = OneHotState(opp.State, s.Has(GameStateFields.P2State), o, i);
            o[i++] = s.Has(GameStateFields.RoundTimer) && s.RoundTimer >= 0 ? s.RoundTimer / 99f : 0f;  // sentinel excluded
            // Two wins saturate at 1.
            o[i++] = Clamp01(me.RoundWins / 2f);
            o[i++] = Clamp01(opp.RoundWins / 2f);
            o[i++] = s.Has(GameStateFields.Stage) ? Clamp01(s.Stage / 12f) : 0f;
            // Uses the same left-or-level rule as ActionDecoder.FacingRight, and gives 0 when
            // positions are unknown.
            o[i++] = pos && me.X <= opp.X ? 1f : 0f;                            // horizontal_target_side_right
            // Opponent ids outside 0..11, or an unmapped id, leave all twelve slots 0.
            for (int k = 0; k < Characters; k++) o[i++] = s.Has(player == 0 ? GameStateFields.P2CharId : GameStateFields.P1CharId)
                && opp.CharId == k ? 1f : 0f;
            o[i++] = s.Phase == GamePhase.Fight ? 1f : 0f;       // phase: fight
            o[i++] = s.Phase == GamePhase.Continue ? 1f : 0f;    // phase: continue countdown
            o[i++] = 1f;                                  // bias, always present
        }

        static readonly int[] StateCodes = { 0x00, 0x04, 0x08, 0x0a, 0x0e };   // + 1 "other" slot

        static int OneHotState(int v, bool known, float[] o, int i)
        {
            // A known code not in StateCodes lands in slot 5. An unknown state leaves all six
            // slots 0.
            int slot = 5;                                // "other"
            for (int s = 0; s < StateCodes.Length; s++) if (StateCodes[s] == v) slot = s;
            for (int s = 0; s < StateSlots; s++) o[i + s] = known && s == slot ? 1f : 0f;
            return i + StateSlots;
        }

        static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
    }
}
