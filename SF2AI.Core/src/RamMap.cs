using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace SF2AI.Core
{
    /// <summary>One named address from Config/ram_map.json.</summary>
    public sealed class RamField
    {
        public string Name;
        public uint? Address;   // null when not yet verified
        public int Size = 1;    // 1 or 2 bytes
        public int? Max;
        public string Rule;
        public bool Signed;
        public bool Bcd;   // raw BCD byte: 0x10 = 10

        /// <summary>
        /// Fields that have only a rule are not known.
        /// </summary>
        public bool IsKnown => Address != null;
    }

    /// <summary>
    /// How to read a field from the emulator core's own memory instead of the surfaced
    /// memory window: the source, the offset into it, whether 16-bit words are byte-swapped,
    /// and the core library to read from.
    /// </summary>
    public sealed class CoreRamAccess
    {
        public string Source;       // "wram"
        public int Offset;          // bytes into that source
        public bool Swap16;         // swap the bytes of 16-bit words on read
        public string Library;      // core library name
    }

    /// <summary>
    /// Typed view over Config/ram_map.json, the data-driven RAM address map.
    ///
    /// JSON has no comments, so the documentation lives in the file itself through
    /// the keys every field carries: "note" (where the address comes from), "rule"
    /// (derived fields, e.g. "10*p1_health") and "max".
    ///
    /// Fields still at "addr": null are simply unavailable until confirmed.
    /// </summary>
    public sealed class RamMap
    {
        public string Game { get; private set; }
        public string Notes { get; private set; }

        public IReadOnlyDictionary<string, RamField> Fields => _fields;
        public IReadOnlyList<string> Warnings => _warnings;

        readonly Dictionary<string, RamField> _fields = new Dictionary<string, RamField>();
        readonly Dictionary<string, int> _charIds = new Dictionary<string, int>();
        readonly Dictionary<string, CoreRamAccess> _coreRam = new Dictionary<string, CoreRamAccess>();
        readonly List<string> _warnings = new List<string>();

        /// <summary>Core-side access rules from the "core_ram" section.</summary>
        public IReadOnlyDictionary<string, CoreRamAccess> CoreRam => _coreRam;

        public IReadOnlyDictionary<string, int> CharIds => _charIds;

        /// <summary>
        /// Unknown names give null instead of throwing.
        /// </summary>
        public RamField this[string name] => _fields.TryGetValue(name, out var f) ? f : null;

        /// <summary>
        /// False both for absent names and for fields without an address.
        /// </summary>
        public bool IsKnown(string name) => this[name]?.IsKnown == true;

        /// <summary>Projectile slots covered by the projN_* fields.</summary>
        public int ProjectileSlots { get; private set; }
        /// <summary>Stage bounds from "stage_bounds" (0 when absent).</summary>
        public int StageLeft { get; private set; }
        public int StageRight { get; private set; }

        public static RamMap LoadDefault() => Load(ProjectPaths.RamMapFile);

        public static RamMap Load(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("ram_map.json not found", path);
            return Parse(File.ReadAllText(path));
        }

        public static RamMap Parse(string json)
        {
            var map = new RamMap();
            var doc = JObject.Parse(json);

            map.Game = (string)doc["game"];
            map.Notes = (string)doc["notes"];

            // A missing "fields" section gives an empty map without error.
            if (doc["fields"] is JObject fields)
            {
                foreach (var prop in fields.Properties())
                {
                    var obj = prop.Value as JObject;
                    var field = new RamField { Name = prop.Name };

                    if (obj != null)
                    {
                        field.Address = ParseAddress(obj["addr"], prop.Name);
                        // A non-integer size becomes 1; sizes other than 1 or 2 throw just below.
                        field.Size = obj["size"]?.Type == JTokenType.Integer ? (int)obj["size"] : 1;
                        field.Max = obj["max"]?.Type == JTokenType.Integer ? (int)obj["max"] : (int?)null;
                        field.Rule = obj["rule"]?.Type == JTokenType.String ? (string)obj["rule"] : null;
                        field.Signed = obj["signed"]?.Type == JTokenType.Boolean && (bool)obj["signed"];
                        field.Bcd = obj["encoding"]?.Type == JTokenType.String && (string)obj["encoding"] == "bcd";
                    }

                    if (field.Size != 1 && field.Size != 2)
                        throw new FormatException(string.Format(CultureInfo.InvariantCulture,
                            "ram_map field '{0}': size must be 1 or 2", prop.Name));

                    // Rule-derived fields without an address get no warning.
                    if (!field.IsKnown && field.Rule == null)
                        map._warnings.Add("ram_map: '" + prop.Name + "' has no verified address (null) - not used");

                    map._fields[prop.Name] = field;
                }
            }

            if (doc["core_ram"] is JObject coreRam)
            {
                foreach (var prop in coreRam.Properties())
                {
                    // Non-object entries are skipped.
                    if (!(prop.Value is JObject obj)) continue;
                    // A missing or null offset becomes 0.
                    map._coreRam[prop.Name] = new CoreRamAccess
                    {
                        Source = (string)obj["source"],
                        Offset = (int)ParseAddress(obj["offset"], prop.Name + ".offset").GetValueOrDefault(),
                        Swap16 = obj["swap16"]?.Type == JTokenType.Boolean && (bool)obj["swap16"],
                        Library = (string)obj["library"],
                    };
                }
            }

            // Projectiles: each slot is split into named per-part fields (projN_alive, projN_x,
            // projN_y, projN_owner). Slots without an address are skipped.
            if (doc["projectiles"] is JObject proj)
            {
                var slots = proj["slots"] as JArray;
                if (slots != null)
                {
                    // These defaults apply when the keys are absent. Example: a slot at 0x1000
                    // puts x at 0x1006.
                    int aliveOff = (int?)proj["alive_offset"] ?? 0x00;
                    int xOff = (int?)proj["x_offset"] ?? 0x06;
                    int yOff = (int?)proj["y_offset"] ?? 0x0A;
                    int ownerOff = (int?)proj["owner_offset"] ?? 0x11;

                    for (int i = 0; i < slots.Count; ++i)
                    {
                        var slotAddr = ParseAddress(slots[i], "projectiles.slots");
                        // Slot numbers keep their JSON index, so a skipped slot leaves a gap.
                        if (slotAddr == null) continue;

                        // Parts overwrite any same-named entry from "fields".
                        void Part(string part, int off, int size)
                            => map._fields[Proj(i, part)] = new RamField
                            {
                                Name = Proj(i, part),
                                Address = slotAddr.Value + (uint)off,
                                Size = size,
                            };

                        Part("alive", aliveOff, 1);
                        Part("x", xOff, 2);
                        Part("y", yOff, 2);
                        Part("owner", ownerOff, 1);
                        // Index of the last mapped slot plus one; slots below it may be missing.
                        map.ProjectileSlots = i + 1;
                    }
                }
            }

            if (doc["stage_bounds"] is JObject sb)
            {
                map.StageLeft = (int?)sb["left"] ?? 0;
                map.StageRight = (int?)sb["right"] ?? 0;
            }

            if (doc["char_ids"] is JObject chars)
            {
                foreach (var prop in chars.Properties())
                {
                    // Non-integer ids are ignored.
                    if (prop.Value.Type == JTokenType.Integer)
                        map._charIds[prop.Name] = (int)prop.Value;
                }
            }

            return map;
        }

        public const string P1Health = "p1_health";
        public const string P2Health = "p2_health";
        public const string P1X = "p1_x";
        public const string P1Y = "p1_y";
        public const string P2X = "p2_x";
        public const string P2Y = "p2_y";
        public const string P1State = "p1_state";
        public const string P2State = "p2_state";
        public const string RoundTimer = "round_timer";
        public const string P1RoundWins = "p1_round_wins";
        public const string P2RoundWins = "p2_round_wins";
        public const string P1CharId = "p1_char_id";
        public const string P2CharId = "p2_char_id";
        public const string Stage = "stage";
        public const string GamePhase = "game_phase";
        public const string ContinueCount = "continue_count";
        public const string RoundState = "round_state";
        /// <summary>
        /// Compared against the raw round_state value.
        /// </summary>
        public const int RoundStateFighting = 0x0A;   // round_state value during active play
        public const string BonusStage = "bonus_stage";
        public const string EndingFlag = "ending_flag";

        // Control inputs of the current move, read every frame so rewards can be attributed
        // to what the policy pressed.
        public const string FacingRight = "facing_right";
        public const string HitNotBlocked = "hit_not_blocked";
        public const string Reaction = "reaction";
        public const string AtkKind = "atk_kind";
        public const string AtkStrength = "atk_strength";
        public const string AtkStance = "atk_stance";
        public const string SpecialId = "special_id";
        public const string AttackFlag = "attack_flag";  // attack_flag!=FALSE: jump-attack animation playing

        public static string Proj(int slot, string part) => string.Format(CultureInfo.InvariantCulture, "proj{0}_{1}", slot, part);

        static uint? ParseAddress(JToken t, string field)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t.Type == JTokenType.Integer) return (uint)(long)t;
            if (t.Type == JTokenType.String)
            {
                string s = ((string)t).Trim();
                // The prefix is case-insensitive; "0x1F" gives 31. Bad digits or an out-of-range
                // value throw.
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    return Convert.ToUInt32(s.Substring(2), 16);
                return uint.Parse(s);
            }
            // Booleans, floats and other token types throw.
            throw new FormatException(string.Format(CultureInfo.InvariantCulture,
                "ram_map field '{0}': addr must be null, a number or a hex string", field));
        }

        /// <summary>
        /// Converts a raw memory byte to a field value: BCD fields decode to ints (0x10 = 10),
        /// signed fields are sign-extended from their size. Returns -1 for bytes that are not
        /// valid BCD.
        /// </summary>
        public static int Decode(RamField f, int raw)
        {
            if (f.Bcd)
            {
                // Example: 0x25 decodes to 25; 0x3A gives -1 because a nibble is above 9.
                int hi = (raw >> 4) & 0x0F, lo = raw & 0x0F;
                return hi <= 9 && lo <= 9 ? hi * 10 + lo : -1;
            }
            // Sign extension from the field size: 0xFFFE with size 2 gives -2, 0x80 with size 1
            // gives -128.
            if (f.Signed) { if (f.Size == 2) return (short)(ushort)raw; else return (sbyte)(byte)raw; }
            return raw;
        }

        /// <summary>The raw value that writes value to f: BCD fields take 10 as 0x10.</summary>
        public static int Encode(RamField f, int value) => f.Bcd ? (value / 10 << 4) | (value % 10) : value;
    }
}
