/*
 * Parses, checks and writes per-special-move reward settings, held as a map from move id to
 * SkillRewardEntry. Parse splits the text on ';', reads each id's slash-separated values by
 * position, and rejects any id that SkillCatalog.For(character) does not list. Parse does not
 * check numeric ranges; Validate applies those and returns messages without throwing. Format
 * writes the map back in the same eight-field layout, with keys in ordinal order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SF2AI.Core.Fighting
{
    // 기술 보상 설정의 텍스트 코덱.
    // 형식: id=시전값/N번째부터/콤보제외(1|0)/전액데미지횟수/이후배율/데미지배율/칩무시(1|0)/라운드당[;...]
    //  — 라운드당: 그 라운드의 처음 R번만 보상(0=제한 없음). 빈 필드는 기본값으로 읽힌다.
    public sealed class SkillRewardConfig
    {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator for both parsing and formatting,
        /// whatever the machine locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo C =
            System.Globalization.CultureInfo.InvariantCulture;

        public readonly Dictionary<string, SkillRewardEntry> Items
            = new Dictionary<string, SkillRewardEntry>();

        // 텍스트를 분석한다. 형식이 다르거나 캐릭터에게 없는 기술이면
        // 항목을 포함한 구체적 사유로 실패한다 — 조용한 기본값 금지.
        public static SkillRewardConfig Parse(string text, string character)
        {
            var cfg = new SkillRewardConfig();
            var known = new HashSet<string>(
                SkillCatalog.For(character).Select(m => m.Id));
            // Null text gives an empty config, and RemoveEmptyEntries lets a trailing or doubled
            // ';' through without an error.
            foreach (var item in (text ?? "").Split(
                         new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = item.IndexOf('=');
                // eq <= 0 catches both a missing '=' (IndexOf gives -1) and an empty id ('=...'
                // gives 0).
                if (eq <= 0)
                    throw new System.ArgumentException("skill reward: expected id=values, got " + item);
                string id = item.Substring(0, eq).Trim();
                if (!known.Contains(id))
                    throw new System.ArgumentException(
                        "skill reward: " + character + " has no special '" + id
                        + "' (Config/fighting/moves.json)");
                // 7은 라운드당(PerRound) — 구판(6필드) 설정은 0(제한 없음)으로 읽힌다.
                var fields = item.Substring(eq + 1).Split('/');
                // F returns null for a missing or empty field, so "x=0.5//1" keeps the default
                // FromNth but sets ExcludeCombo.
                string F(int i) => i < fields.Length && fields[i].Length > 0
                    ? fields[i] : null;
                var entry = new SkillRewardEntry();
                // A malformed number makes float.Parse or int.Parse throw FormatException, which
                // propagates as it is rather than as an ArgumentException.
                if (F(0) != null) entry.CastValue = float.Parse(F(0), C);
                if (F(1) != null) entry.FromNth = int.Parse(F(1), C);
                // Only the exact text "1" reads as true; "true" or "2" read as false.
                if (F(2) != null) entry.ExcludeCombo = F(2) == "1";
                if (F(3) != null) entry.FullDamageCasts = int.Parse(F(3), C);
                if (F(4) != null) entry.AfterDamageMultiplier = float.Parse(F(4), C);
                if (F(5) != null) entry.DamageMultiplier = float.Parse(F(5), C);
                // 추가 필드: 구판 설정에는 없으므로 없으면 기본값으로 읽힌다.
                if (F(6) != null) entry.IgnoreChip = F(6) == "1";
                if (F(7) != null) entry.PerRound = int.Parse(F(7), C);
                // A repeated id overwrites the earlier entry, so the last occurrence in the text
                // wins.
                cfg.Items[id] = entry;
            }
            return cfg;
        }

        // 줄 형식으로 쓴다 — 항목은 서수 정렬로 결정된다.
        public static string Format(Dictionary<string, SkillRewardEntry> items)
        {
            // A null map formats as an empty string, which Parse reads back as an empty config.
            if (items == null) return "";
            return string.Join(";", items.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv =>
                {
                    var e = kv.Value;
                    // Every field is written, defaults included, and the "R" format keeps each
                    // float exact so that parsing it again gives the same value.
                    return kv.Key + "=" + string.Join("/",
                        e.CastValue.ToString("R", C),
                        e.FromNth.ToString(C),
                        e.ExcludeCombo ? "1" : "0",
                        e.FullDamageCasts.ToString(C),
                        e.AfterDamageMultiplier.ToString("R", C),
                        e.DamageMultiplier.ToString("R", C),
                        e.IgnoreChip ? "1" : "0",
                        e.PerRound.ToString(C));
                }));
        }

        // 설정의 허용 범위를 검사해 오류 목록을 돌려준다.
        public static List<string> Validate(Dictionary<string, SkillRewardEntry> items, string character)
        {
            var errors = new List<string>();
            if (items == null) return errors;
            var known = new HashSet<string>(
                SkillCatalog.For(character).Select(m => m.Id));
            // Unlike Parse, this collects every problem for every entry instead of stopping at the
            // first one.
            foreach (var kv in items)
            {
                var e = kv.Value;
                if (!known.Contains(kv.Key))
                    errors.Add("기술 보상: " + character + "에게 '" + kv.Key + "' 기술이 없습니다");
                if (e.CastValue < -1f || e.CastValue > 1f)
                    errors.Add("기술 보상 " + kv.Key + ": 시전 보상은 -1~1");
                // FromNth counts from 1, so 0 is rejected here.
                if (e.FromNth < 1 || e.FromNth > 100)
                    errors.Add("기술 보상 " + kv.Key + ": N번째부터는 1~100");
                if (e.FullDamageCasts < 0 || e.FullDamageCasts > 100)
                    errors.Add("기술 보상 " + kv.Key + ": 전액 데미지 횟수는 0~100");
                if (e.AfterDamageMultiplier < 0f || e.AfterDamageMultiplier > 5f
                    || e.DamageMultiplier < 0f || e.DamageMultiplier > 5f)
                    errors.Add("기술 보상 " + kv.Key + ": 데미지 배율은 0~5");
                if (e.PerRound < 0 || e.PerRound > 100)
                    errors.Add("기술 보상 " + kv.Key + ": 라운드당 상한은 0~100");
            }
            return errors;
        }
    }
}
