namespace SF2AI.Core
{
    /// <summary>Indices of the reward shaping terms; Names holds their display labels.</summary>
    public static class RewardTerms
    {
        /// <summary>
        /// Each index is also the position of its label in Names and its slot in
        /// RewardMemory.Terms. Count must stay one past the last index.
        /// </summary>
        public const int Dealt = 0, Taken = 1, Round = 2, Match = 3, Stage = 4, Ending = 5, GameOver = 6, Time = 7;
        public const int SpecialHit = 8, SpecialTaken = 9;
        public const int Dodge = 10;
        public const int Throw = 11, Thrown = 12;
        public const int BigHit = 13;
        public const int TradeCancel = 14;
        public const int Whiff = 15;
        public const int MoveHit = 16;
        public const int HitBonus = 17;
        public const int TimeOver = 18;
        public const int WhiffFar = 19;
        public const int Approach = 20;
        public const int OwnSpecialRisk = 21;
        public const int WinHealth = 22;
        public const int WinTime = 23;
        public const int NonProjectileWhiff = 24;
        public const int LossHealth = 25;
        public const int LossTime = 26;
        public const int JumpContact = 27;
        public const int MoveContact = 28;
        public const int GuardSuccess = 29;
        public const int NonFormalCommand = 30;
        public const int ElapsedTimer = 31;
        public const int TimerRefund = 32;
        public const int PracticeFailure = 33;
        public const int PracticeCombo = 34;
        public const int Count = 35;

        /// <summary>
        /// One label per index, in index order, so the length must equal Count.
        /// </summary>
        public static readonly string[] Names =
        {
            "준 데미지", "받은 데미지", "라운드", "매치 승리", "새 스테이지", "엔딩", "게임 오버", "시간",
            "필살기 명중", "필살기 맞음", "필살기 회피",
            "잡기 성공", "잡힘", "큰 한 방", "맞교환 취소",
            "헛손질", "이동 후 적중", "적중 보너스", "타임오버",
            "먼 거리 헛손질", "다가가기", "필살기 시전 중 피격 추가",
            "승리 잔여 체력", "승리 남은 시간", "장풍 외 필살기 무피해",
            "패배 상대 잔여 체력", "패배 남은 시간",
            "점프 접촉 추가", "이동 후 접촉 추가", "가드 성공", "비정식 커맨드",
            "타이머 경과", "승리 시간 감점 상쇄",
            "기본학습 실패", "3단 콤보",
        };
    }

    /// <summary>
    /// The small amount of memory the reward needs between decisions.
    /// Which side it rewards is a parameter, so the trainer can build one per slot.
    /// </summary>
    public sealed class RewardMemory
    {
        /// <summary>
        /// Half of long.MinValue, so that now - NoArm neither overflows nor fits inside any window.
        /// An unarmed timer is therefore never in range.
        /// </summary>
        const long NoArm = long.MinValue / 2;

        /// <summary>
        /// Advanced only by Now, when a state carries no frame.
        /// </summary>
        long _clock;                        // fallback clock when the state carries no frame
        long _lastTaken = NoArm;            // clock() of this side's last taken
        float _pending;
        long _pendingAt = NoArm;
        public readonly float[] Terms = new float[RewardTerms.Count];

        readonly bool[] _projAlive = new bool[2];
        readonly bool[] _projNear = new bool[2];
        readonly bool[] _projTouched = new bool[2];

        bool _oppSpecial, _oppSpecialNear, _touchedDuringSpecial;

        WhiffTracker _whiff;
        bool _whiffActive;
        /// <summary>
        /// When an attack key finishes, its hit damage joins that key's average. The guard-bonus
        /// lock is cleared unless it belongs to the key that just finished.
        /// </summary>
        public int WhiffFrames(in GameState prev, in GameState cur, int player)
        {
            var was = _whiffActive;
            var w = _whiff.StepFrames(in prev, in cur, player);
            _whiffActive = _whiff.Active;
            if (was && !_whiffActive && _whiff.LastKey != _lastGuardKey) _lastGuardKey = -1;
            if (was && !_whiffActive && _whiff.LastHitDamage > 0)
            {
                _hitDmg.TryGetValue(_whiff.LastKey, out var existing);
                // Per-key sum and count: hits of 10 and 20 give LastWhiffAvgDamage 15.
                _hitDmg[_whiff.LastKey] = (existing.sum + _whiff.LastHitDamage, existing.n + 1);
            }
            return w;
        }

        /// <summary>(frame, dx) samples inside the approach window.</summary>
        readonly System.Collections.Generic.Queue<(long t, int dx)> _approach = new();
        int _approachSum;

        /// <summary>
        /// dxTowards > 0 when this frame closed the horizontal gap, < 0 when it opened it.
        /// Samples older than <paramref name="window"/> frames drop out.
        /// </summary>
        public void NoteApproach(long now, int dxTowards, int window)
        {
            // Expects now to be non-decreasing. With window 30, a sample from frame 100 drops out
            // once now reaches 131.
            _approach.Enqueue((now, dxTowards));
            _approachSum += dxTowards;
            while (_approach.Count > 0 && now - _approach.Peek().t > window)
                _approachSum -= _approach.Dequeue().dx;
        }
        /// <summary>net gap closed over the window, in towards-the-opponent pixels, signed</summary>
        public int Approached => _approachSum;

        /// <summary>Pays the guard bonus once per attack key: false when the current key already took it.</summary>
        int _lastGuardKey = -1;
        /// <summary>
        /// Returns true at most once per attack key until WhiffFrames clears the lock.
        /// </summary>
        public bool TakeGuardBonus()
        {
            int key = _whiff.CurrentKey;
            if (key == _lastGuardKey) return false;
            _lastGuardKey = key;
            return true;
        }

        /// <summary>avg damage per connected hit for the last attack key (-1 = unknown)</summary>
        public float LastWhiffAvgDamage
        {
            get
            {
                // Returns -1 when the key has no recorded hits.
                if (!_hitDmg.TryGetValue(_whiff.LastKey, out var a) || a.n <= 0) return -1f;
                return a.sum / a.n;
            }
        }
        readonly System.Collections.Generic.Dictionary<int, (float sum, int n)> _hitDmg = new();

        /// <summary>
        /// Consumes the arm when <paramref name="attackStart"/> falls within <paramref name="window"/>
        /// frames after it (up to 4 frames before is tolerated).
        /// </summary>
        public bool TakeArmedAt(long attackStart, int window, out bool afterJump)
        {
            afterJump = ArmedAfterJump;
            // Accepts armedAt - 4 through armedAt + window: armed at 100 with window 10 allows
            // 96..110. Success disarms, so the credit pays once. afterJump is set even on false.
            if (attackStart - _armedAt > window || attackStart < _armedAt - 4) return false;
            _armedAt = NoArm;
            return true;
        }

        public bool LastWhiffWasSpecial => _whiff.LastWasSpecial;
        public bool LastWhiffWasJump => _whiff.LastWasJump;
        public int LastWhiffDistance => _whiff.LastDistance;
        public bool ArmedAfterJump { get; private set; }   // set by NoteTask; read beside TakeArmedAt

        /// <summary>Consumes the arm when <paramref name="now"/> is within <paramref name="window"/> frames after it.</summary>
        public bool TakeMoveWithin(long now, int window)
        {
            // Unlike TakeArmedAt there is no early tolerance: now must lie in armedAt..armedAt +
            // window.
            if (now - _armedAt > window || now < _armedAt) return false;
            _armedAt = NoArm;
            return true;
        }

        /// <summary>
        /// _taskStart may use long.MinValue because it is only compared for equality, never
        /// subtracted.
        /// </summary>
        long _armedAt = NoArm, _taskStart = long.MinValue;
        bool _currentIsMove, _currentIsJump;

        /// <summary>
        /// Records the task that starts at <paramref name="startFrame"/>; repeated calls for the
        /// same start are ignored. An attack task that follows a move task arms the move credit
        /// and remembers whether that move was a jump.
        /// </summary>
        public void NoteTask(bool isMove, bool isAttack, long startFrame, bool isJump = false)
        {
            // Safe to call every frame for the same task.
            if (startFrame == _taskStart) return;
            var wasMove = _currentIsMove;
            var wasJump = _currentIsJump;
            _taskStart = startFrame;
            _currentIsMove = isMove;
            _currentIsJump = isJump;
            // Any task other than an attack right after a move clears the arm.
            _armedAt = isAttack && wasMove ? startFrame : NoArm;
            ArmedAfterJump = isAttack && wasMove && wasJump;
        }

        /// <summary>My move connected, then I was hit back inside the window: neither side scores.</summary>
        public float Trade(float hit, bool taken, long now, int window)
        {
            // With window 20, a hit of 5 at frame 100 returns 5, and being taken at frame 110
            // returns -5, netting 0.
            float r = 0f;
            if (taken)
            {
                // Cancels a paid hit only if it was paid within the window.
                if (_pending != 0 && now - _pendingAt <= window) r -= _pending;
                _pending = 0f;
                _lastTaken = now;
            }
            if (hit != 0)
            {
                // A hit on the same frame as being taken, or within the window after it, is not
                // paid.
                if (taken || now - _lastTaken <= window) return r;
                r += hit;
                _pending = hit;
                _pendingAt = now;
            }
            else if (now - _pendingAt > window) _pending = 0f;
            return r;
        }

        /// <summary>
        /// Counts the opponent's special moves that started within <paramref name="moveRange"/> and
        /// enemy projectiles that came within <paramref name="projRange"/>, which ended without
        /// this player being hit.
        /// </summary>
        public int Dodges(in GameState prev, in GameState cur, int player,
                          int moveRange, int projRange)
        {
            var me0 = prev.Player(player);
            var me = cur.Player(player);
            var opp0 = prev.Player(1 - player);
            var opp = cur.Player(1 - player);

            // Taken means entering state 14 this frame, not staying in it.
            bool taken = me.State == PlayerStates.Hit && me0.State != PlayerStates.Hit;
            int n = 0;

            int dist = System.Math.Abs(me.X - opp.X);

            // opponent special move starting
            if (opp.State == PlayerStates.Special && opp0.State != PlayerStates.Special)
            {
                _oppSpecial = true;
                // Nearness is judged once, on the special's first frame. A range of 0 or less
                // accepts any distance.
                _oppSpecialNear = moveRange <= 0 || dist <= moveRange;
                _touchedDuringSpecial = false;
            }
            if (_oppSpecial)
            {
                if (taken) _touchedDuringSpecial = true;
                if (opp.State != PlayerStates.Special)
                {
                    // Counted when the special ends, if this side was not taken at any point
                    // during it.
                    if (_oppSpecialNear && !_touchedDuringSpecial) n++;
                    _oppSpecial = false;
                }
            }

            // Without projectile data the per-slot tracking keeps its last values.
            if (cur.Has(GameStateFields.Projectiles))
            {
                for (int s = 0; s < 2; s++)
                {
                    var p = cur.Projectile(s);
                    bool enemy = p.Alive && p.Owner == 1 - player;
                    // a new enemy projectile in the slot starts fresh tracking
                    if (enemy && !_projAlive[s]) { _projNear[s] = false; _projTouched[s] = false; }
                    if (enemy)
                    {
                        // Once near, the projectile stays near for the rest of its life.
                        if (projRange <= 0 || System.Math.Abs(p.X - me.X) <= projRange) _projNear[s] = true;
                        if (taken) _projTouched[s] = true;
                    }
                    else if (_projAlive[s])
                    {
                        // A hit on the frame the projectile disappears still counts as touched.
                        if (taken) _projTouched[s] = true;
                        if (_projNear[s] && !_projTouched[s]) n++;
                    }
                    _projAlive[s] = enemy;
                }
            }
            return n;
        }

        public void Reset()
        {
            _clock = 0;
            _lastTaken = _pendingAt = NoArm;
            _pending = 0f;
            _oppSpecial = _oppSpecialNear = _touchedDuringSpecial = false;
            for (int i = 0; i < 2; i++) _projAlive[i] = _projNear[i] = _projTouched[i] = false;
            _whiff = default;
            _armedAt = NoArm;
            _taskStart = long.MinValue;
            _currentIsMove = false;
            _approach.Clear();
            _approachSum = 0;
            _whiffActive = false;
            _lastGuardKey = -1;
        }

        /// <summary>The state's frame, or a local counter when it carries none.</summary>
        public long Now(in GameState cur) => cur.Frame > 0 ? cur.Frame : ++_clock;
    }
}
