/*
 * Defines the fixed table of fight situations that reward settings can refer to. Each row has an
 * id, a group, a display name, a condition text, a pay kind and up to two tuning defaults. The
 * table is built once as a static array through D. Get looks rows up by id through a dictionary
 * built on first use. SituationRewardConfig.Parse calls Get to reject unknown ids and checks
 * multiplier keys against MultiplierGroups. Its Param and Param2 methods fall back to the defaults
 * stored here when a setting gives no override.
 */
using System.Collections.Generic;
using System.Linq;

namespace SF2AI.Core.Fighting
{
    // All recognizable situations (62). Param/Param2 are per-situation tuning
    // values; ParamNote describes their units.
    public static class SituationCatalog
    {
        /// <summary>
        /// Index for Get, left null until the first Get call fills it from All.
        /// </summary>
        private static Dictionary<string, SituationDef> _byId;

        /// <summary>
        /// Shorthand row builder: p and p2 become Param and Param2, and note becomes ParamNote, so
        /// rows without tuning values omit them and keep 0, 0 and null. The note only describes
        /// units; nothing in this class reads it.
        /// </summary>
        private static SituationDef D(string id, string group, string name, string when,
            SituationPay pay, float p = 0f, float p2 = 0f, string note = null)
        {
            return new SituationDef { Id = id, Group = group, Name = name, When = when,
                                      Pay = pay, Param = p, Param2 = p2, ParamNote = note };
        }

        /// <summary>
        /// Ids are the keys that settings strings use, so each must be unique. The When text names
        /// Param and Param2 where they apply: fast_ko fires when at least Param (60) seconds
        /// remain, and keep_range pays per second while the distance stays between Param (80) and
        /// Param2 (160) px. Param2 is not always an upper bound: in run_away it is a frame count
        /// (120) while Param is a distance (200 px), so ParamNote must be read row by row. Rows
        /// whose condition scales by damage over max health use DamageFraction, and move_variety
        /// uses PerCount.
        /// </summary>
        public static readonly IReadOnlyList<SituationDef> All = new SituationDef[]
        {
            // 승패 per-round results (5) ---------------------------------------------
            D("perfect_win",     "result", "퍼펙트 승", "체력이 한 번도 안 줄고 라운드 승", SituationPay.Event),
            D("comeback_win",    "result", "역전승", "라운드 중 체력이 뒤진 적이 있는데 승", SituationPay.Event),
            D("fast_ko",         "result", "빠른 KO", "남은 타이머가 Param 이상일 때 KO 승", SituationPay.Event, 60, 0, "Param = 남은 초"),
            D("straight_match",  "result", "2:0 매치 승", "상대에게 라운드를 안 주고 매치 승", SituationPay.Event),
            D("timeout_win",     "result", "체력 우세 타임 승", "타이머 0으로 라운드 승", SituationPay.Event),

            // 체력 damage flow (6) ---------------------------------------------------
            D("big_hit",          "damage", "큰 한 방", "한 번에 최대 체력의 Param% 이상 줌", SituationPay.Event, 20, 0, "Param = 최대 체력 %"),
            D("big_hit_taken",    "damage", "큰 한 방 맞음", "한 번에 최대 체력의 Param% 이상 받음", SituationPay.Event, 20, 0, "Param = 최대 체력 %"),
            D("low_health_taken", "damage", "체력 낮을 때 맞음", "내 체력 Param% 이하에서 받은 데미지 (x 데미지/최대 체력)", SituationPay.DamageFraction, 25, 0, "Param = 최대 체력 %"),
            D("chip_dealt",       "damage", "가드 깎기 줌", "상대 가드 중 체력 감소 (x 데미지/최대 체력)", SituationPay.DamageFraction),
            D("chip_taken",       "damage", "가드 깎기 받음", "내 가드 중 체력 감소 (x 데미지/최대 체력)", SituationPay.DamageFraction),
            D("finish_hit",       "damage", "마무리", "상대 체력 Param% 이하에서 맞힘", SituationPay.Event, 25, 0, "Param = 최대 체력 %"),
             // 거리·압박·위치 (9) ----------------------------------------------------------
            D("keep_range",        "position", "적정 거리 유지", "거리 Param~Param2 px (초당)", SituationPay.PerSecond, 80, 160, "Param~Param2 = 거리 px"),
            D("run_away",          "position", "너무 멀리 도망", "거리 Param px 이상이 Param2 프레임 넘게 계속 (초당)", SituationPay.PerSecond, 200, 120, "Param = 거리 px, Param2 = 프레임"),
            D("approach_hit_taken", "position", "접근 중 맞음", "상대 쪽으로 움직이다 피격", SituationPay.Event),
            D("push_to_corner",    "position", "구석으로 몲", "상대 뒤 벽까지 Param px 이하 (초당)", SituationPay.PerSecond, 40, 0, "Param = 벽 거리 px"),
            D("cornered",          "position", "구석에 몰림", "내 뒤 벽까지 Param px 이하 (초당)", SituationPay.PerSecond, 40, 0, "Param = 벽 거리 px"),
            D("corner_escape",    "position", "구석 탈출", "벽 거리 Param px 이하였다가 Param2 px 이상으로 나옴", SituationPay.Event, 40, 120, "Param, Param2 = 벽 거리 px"),
            D("hit_in_corner",     "position", "구석에서 맞음", "내 뒤 벽 Param px 이하에서 피격", SituationPay.Event, 40, 0, "Param = 벽 거리 px"),
            D("hit_cornered_opp",  "position", "구석 상대 맞힘", "상대 뒤 벽 Param px 이하에서 맞힘", SituationPay.Event, 40, 0, "Param = 벽 거리 px"),
            D("side_switch",       "position", "위치 바꾸기", "점프 중 상대 너머로 넘어감", SituationPay.Event),

            // 공격 실행 (10) ---------------------------------------------------------
            D("whiff_heavy",       "attack", "헛친 강공격", "강 노멀이 아무것도 안 닿고 끝남", SituationPay.Event),
            D("poke_hit",          "attack", "견제 맞힘", "지상 노멀이 거리 Param~Param2 px에서 맞음", SituationPay.Event, 60, 140, "Param~Param2 = 거리 px"),
            D("low_hit",           "attack", "하단 맞힘", "앉은 노멀이 맞음", SituationPay.Event),
            D("counter_hit",       "attack", "카운터 맞힘", "상대 공격 중에 내 공격이 맞음", SituationPay.Event),
            D("make_block",        "attack", "상대를 가드시킴", "내 공격에 상대 가드 경직 (한도 권장)", SituationPay.Event),
            D("throw_landed",      "attack", "잡기 성공", "상대가 잡힘 상태가 됨", SituationPay.Event),
            D("thrown",            "attack", "잡기 당함", "내가 잡힘 상태가 됨", SituationPay.Event),
            D("meaty_hit",         "attack", "기상 겹치기", "상대 기상 뒤 Param 프레임 안에 맞힘", SituationPay.Event, 10, 0, "Param = 프레임"),
            D("punch_use",         "attack", "펀치 사용", "노멀 펀치를 냄", SituationPay.Event),
            D("kick_use",          "attack", "킥 사용", "노멀 킥을 냄", SituationPay.Event),

            // 공중 (4) ---------------------------------------------------------------
            D("air_hit_taken",    "air", "점프하다 맞음", "공중에서 피격", SituationPay.Event),
            D("jump_spam",        "air", "점프 남발", "라운드 점프 Param번째 초과부터 매번", SituationPay.Event, 10, 0, "Param = 라운드당 점프 수"),
            D("jump_over_fireball", "air", "점프로 장풍 넘김", "점프로 상대 장풍을 피함", SituationPay.Event),
            D("jump_in_followup", "air", "점프 공격 → 지상 연결", "점프 공격이 맞고 Param 프레임 안에 지상 공격이 맞음", SituationPay.Event, 30, 0, "Param = 프레임"),

            // 대공 (5) ---------------------------------------------------------------
            D("special_anti_air", "anti_air", "필살기 대공", "상대 공중일 때 장풍 아닌 내 필살기가 맞음 (모든 캐릭터)", SituationPay.Event),
            D("normal_anti_air",  "anti_air", "노멀 대공", "상대 공중일 때 지상 노멀이 맞음", SituationPay.Event),
            D("anti_air_fail",    "anti_air", "대공 실패", "땅에 있을 때 상대 점프 공격에 맞음", SituationPay.Event),
            D("anti_air_block",   "anti_air", "대공 가드", "상대 공중일 때 가드", SituationPay.Event),
            D("fireball_then_aa", "anti_air", "장풍 뒤 대공", "내 장풍이 있을 때 점프한 상대를 맞힘", SituationPay.Event),

            // 장풍 (5) ---------------------------------------------------------------
            D("fireball_hit_taken", "projectile", "장풍 맞음", "상대 장풍에 피격", SituationPay.Event),
            D("fireball_blocked",   "projectile", "장풍 가드", "상대 장풍을 가드", SituationPay.Event),
            D("fireball_clash",     "projectile", "장풍 상쇄", "양쪽 장풍이 아무도 안 맞고 함께 없어짐", SituationPay.Event),
             D("close_fireball",  "projectile", "가까운 장풍", "거리 Param px 이하에서 내 장풍이 나옴 (장풍 물체로 판정, 모든 캐릭터)", SituationPay.Event, 100, 0, "Param = 거리 px"),
             D("far_fireball_hit", "projectile", "먼 거리 장풍 맞힘", "거리 Param px 이상에서 내 장풍이 맞음", SituationPay.Event, 250, 0, "Param = 거리 px"),

            // 특수기 (4) -------------------------------------------------------------
            D("special_whiff_punished", "special", "필살기 헛침 뒤 맞음", "장풍이 안 나간 필살기가 아무것도 안 닿고 끝난 뒤 Param 프레임 안에 피격 (모든 캐릭터)", SituationPay.Event, 60, 0, "Param = 프레임"),
             D("same_move_repeat", "special", "같은 기술 연속", "같은 기술 Param번째 연속부터 매번 (필살기는 RAM 번호로 구분: 번호가 같은 필살기는 같은 기술로 셈)", SituationPay.Event, 3, 0, "Param = 연속 횟수"),
            D("move_variety",    "special", "기술 다양성", "라운드 승 때 그 라운드에 맞힌 기술 종류 수 x 값", SituationPay.PerCount),
            D("special_hit",     "special", "필살기 맞힘", "필살기가 맞음", SituationPay.Event),

            // 방어 (3) ---------------------------------------------------------------
            D("block_punish", "defense", "가드 뒤 반격", "가드 경직 끝나고 Param 프레임 안에 맞힘", SituationPay.Event, 30, 0, "Param = 프레임"),
            D("turtle",       "defense", "가드만 오래", "가드 자세 Param 프레임 넘게 계속 (초당)", SituationPay.PerSecond, 120, 0, "Param = 프레임"),
            D("block_then_hit", "defense", "가드 뒤 맞음", "가드 경직 끝나고 Param 프레임 안에 피격", SituationPay.Event, 30, 0, "Param = 프레임"),

            // 콤보 (3) ---------------------------------------------------------------
            D("combo2",             "combo", "2타 콤보", "상대 경직 중 다른 공격이 이어 맞음 (간격 Param 프레임 이하)", SituationPay.Event, 40, 0, "Param = 최대 간격 프레임"),
            D("combo_special_finish", "combo", "콤보 → 필살기 마무리", "2타 이상 콤보의 다음 타가 필살기", SituationPay.Event, 40, 0, "Param = 최대 간격 프레임"),
            D("combo_taken",        "combo", "콤보 맞음", "내 피격 경직 중 다시 피격 (간격 Param 프레임 이하)", SituationPay.Event, 40, 0, "Param = 최대 간격 프레임"),

            // 다운 (5) ---------------------------------------------------------------
            D("knockdown_dealt", "down", "상대 다운", "상대가 다운 상태가 됨", SituationPay.Event),
            D("knocked_down",    "down", "내가 다운", "내가 다운 상태가 됨", SituationPay.Event),
            D("wakeup_hit_taken", "down", "기상 직후 맞음", "내 기상 뒤 Param 프레임 안에 피격", SituationPay.Event, 20, 0, "Param = 프레임"),
            D("wakeup_block",    "down", "기상 가드", "내 기상 뒤 Param 프레임 안에 가드", SituationPay.Event, 20, 0, "Param = 프레임"),
            D("wakeup_reversal", "down", "기상 반격", "내 기상 뒤 Param 프레임 안에 필살기가 맞음", SituationPay.Event, 20, 0, "Param = 프레임"),

            // 페이스·리드 (3) --------------------------------------------------------
            D("idle",          "tempo", "아무것도 안 함", "중립 상태 Param 프레임 넘게 계속 (초당)", SituationPay.PerSecond, 90, 0, "Param = 프레임"),
            D("protect_lead",  "tempo", "리드 지키기", "체력 앞선 채 남은 타이머 Param 이하 (초당)", SituationPay.PerSecond, 20, 0, "Param = 남은 초"),
            D("trailing_away", "tempo", "뒤진 채 거리 유지", "체력 뒤진 채 거리 Param px 이상 (초당)", SituationPay.PerSecond, 200, 0, "Param = 거리 px"),
        };

        /// <summary>
        /// Returns the row for an id, or null when the table has no such id;
        /// SituationRewardConfig.Parse treats null as an unknown id. Matching is exact and
        /// case-sensitive, since the dictionary uses the default string comparer.
        /// </summary>
        public static SituationDef Get(string id)
        {
            // The first call builds the index. ToDictionary throws ArgumentException if two rows
            // share an id, so a duplicate id surfaces here rather than where the table is
            // declared.
            if (_byId == null)
                _byId = All.ToDictionary(d => d.Id);
            SituationDef d;
            // TryGetValue keeps a miss from throwing, but a null id still throws
            // ArgumentNullException from the dictionary.
            return _byId.TryGetValue(id, out d) ? d : null;
        }

        /// <summary>
        /// Allowed prefixes for multiplier keys written as group:key. Parse checks only the text
        /// before the colon against this list.
        /// </summary>
        public static readonly string[] MultiplierGroups = { "opp", "stage", "round", "hp" };
    }
}
