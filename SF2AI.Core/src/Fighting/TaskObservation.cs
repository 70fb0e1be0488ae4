/*
 * Flattens a GameState and both fighters' views into a fixed-length float vector. Encode writes
 * Size values starting at index at. In order, these are 15 scalars, the two condition one-hots, 15
 * more scalars, the opponent character one-hot, the last task and button one-hots, two hold
 * levels, a cancel flag and a closing phase flag. The public constants give each block's offset
 * from at. Most values are clamped to 0..1 or -1..1.
 */
using System;

namespace SF2AI.Core.Fighting
{
    public static class TaskObservation
    {
        public const int Conditions = 15, Characters = 12;
        /// <summary>
        /// Block widths in the order Encode writes them; the total must match what Encode writes,
        /// and the array needs at least at + Size entries.
        /// </summary>
        public const int Size = 15 + 15 + 15 + 2 + 6 + 3 + 1 + 2 + 1 + 12 + 20 + 6 + 2 + 1 + 1;
        public const int MyCondition = 15, OppCondition = MyCondition + Conditions;
        /// <summary>
        /// Skips the 15 scalars written between the opponent condition block and the character
        /// block.
        /// </summary>
        public const int OppChar = OppCondition + Conditions + 15;
        public const int LastTask = OppChar + Characters;
        public const int LastButton = LastTask + FightTasks.Count;
        public const int HeldBack = LastButton + FightTasks.ButtonCount, HeldDown = HeldBack + 1;
        public const int Cancelled = HeldDown + 1, Bias = Cancelled + 1;
        /// <summary>
        /// Shared divisor: Y offsets and held-direction frame counts both reach full scale at 100.
        /// </summary>
        public const float HoldScale = 100f;

        public static void Encode(in GameState s, in FighterView me, in FighterView op,
            FightTask lastTask, TaskButton lastButton, int heldBack, int heldDown,
            bool cancelled, float[] o, int at = 0)
        {
            int i = at;
            // 체력 상한이나 스테이지 경계가 없으면 기본값으로 대신한다.
            float maxHealth = s.MaxHealth > 0 ? s.MaxHealth : 144f;
            int stageLeft = s.StageLeft > 0 ? s.StageLeft : 294;
            int stageRight = s.StageRight > 0 ? s.StageRight : 987;
            // Max(1, …) keeps the width at least 1, so equal bounds cannot divide by zero.
            float stageWidth = System.Math.Max(1, stageRight - stageLeft);
            float facing = me.FacingRight ? 1f : -1f;

            o[i++] = Clamp01(me.Health / maxHealth);
            o[i++] = Clamp01(op.Health / maxHealth);
            // Example with the default bounds 294..987: X = 640 gives (640 - 294) / 693 ≈ 0.499.
            o[i++] = Clamp01((me.X - stageLeft) / stageWidth);
            o[i++] = Clamp01((op.X - stageLeft) / stageWidth);
            o[i++] = Clamp((me.Y - 40) / HoldScale, -1f, 1f);
            o[i++] = Clamp((op.Y - 40) / HoldScale, -1f, 1f);
            o[i++] = Clamp(facing * me.Vx / 8f, -1f, 1f);
            o[i++] = Clamp(me.Vy / 8f, -1f, 1f);
            o[i++] = Clamp(facing * op.Vx / 8f, -1f, 1f);
            o[i++] = Clamp(op.Vy / 8f, -1f, 1f);
            o[i++] = Clamp01(me.Distance / 400f);
            o[i++] = me.FacingRight ? 1f : 0f;
            o[i++] = Clamp01(me.WallBehind / 300f);
            o[i++] = Clamp01(me.WallAhead / 300f);
            o[i++] = Clamp01(me.OppWallBehind / 300f);

            i = OneHot((int)me.Condition, Conditions, o, i);
            i = OneHot((int)op.Condition, Conditions, o, i);
            o[i++] = Clamp01(me.FramesInCondition / 60f);
            o[i++] = Clamp01(op.FramesInCondition / 60f);

            bool myAttack = me.Condition == FighterCondition.Attacking;
            bool opAttack = op.Condition == FighterCondition.Attacking;
            // Attack descriptors read 0 unless the condition is Attacking, so values left over
            // from other conditions are ignored; AtkKind 2 maps to 1.0.
            o[i++] = myAttack ? me.AtkKind / 2f : 0f;
            o[i++] = myAttack ? me.AtkStrength / 4f : 0f;
            o[i++] = myAttack ? me.AtkStance / 2f : 0f;
            o[i++] = opAttack ? op.AtkKind / 2f : 0f;
            o[i++] = opAttack ? op.AtkStrength / 4f : 0f;
            o[i++] = opAttack ? op.AtkStance / 2f : 0f;
            // int.MaxValue means no enemy projectile; then presence is 0 and distance is pinned at
            // 1, the far end.
            bool projectile = me.OppProjectileDistance != int.MaxValue;
            o[i++] = projectile ? 1f : 0f;
            o[i++] = projectile ? Clamp01(me.OppProjectileDistance / 400f) : 1f;
            o[i++] = me.OwnProjectileAlive ? 1f : 0f;
            // A negative timer encodes as 0, and 99 maps to 1.
            o[i++] = s.RoundTimer >= 0 ? Clamp01(s.RoundTimer / 99f) : 0f;
            PlayerState myR = s.Player(me.Player), opR = s.Player(op.Player);
            o[i++] = Clamp01(myR.RoundWins / 2f);
            o[i++] = Clamp01(opR.RoundWins / 2f);
            o[i++] = s.Has(GameStateFields.Stage) ? Clamp01(s.Stage / 12f) : 0f;
            // When the opponent's CharId is not flagged, the character block stays all zero
            // instead of marking character 0.
            bool opChar = s.Has(me.Player == 0 ? GameStateFields.P2CharId : GameStateFields.P1CharId);
            for (int c = 0; c < Characters; c++) o[i++] = opChar && opR.CharId == c ? 1f : 0f;
            i = OneHot((int)FightTasks.Observed(lastTask), FightTasks.Count, o, i);
            i = OneHot((int)lastButton, FightTasks.ButtonCount, o, i);
            o[i++] = Clamp01(heldBack / HoldScale);
            o[i++] = Clamp01(heldDown / HoldScale);
            o[i++] = cancelled ? 1f : 0f;
            // The last slot is -1 in the Bonus phase and 1 otherwise; i is not advanced after it.
            o[i] = s.Phase == GamePhase.Bonus ? -1f : 1f;
        }

        /// <summary>
        /// Writes n slots from i with 1 at index v and returns i + n; a v outside 0..n-1 leaves all
        /// n slots zero.
        /// </summary>
        static int OneHot(int v, int n, float[] o, int i)
        { for (int k = 0; k < n; k++) o[i + k] = k == v ? 1f : 0f; return i + n; }
        static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
    }
}
