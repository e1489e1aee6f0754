/*
 * Builds the settler, ragdoll and anchor prefabs at load time and patches game methods so settlers
 * act as neutral villagers. Register clones the Player prefab, swaps its Player component for a
 * PrimeSettlerHumanoid that receives the copied Character and Humanoid field values, strips most
 * behaviours, adds a MonsterAI seeded from the Dverger prefab, and registers the result with
 * Jotunn. RegisterRagdoll has to run before Register, because the settler's death effects point at
 * the ragdoll looked up by name. Each Harmony patch reads the NpcRuntime component that every
 * settler carries to decide whether native movement, attack triggers, cloth setup or hostility
 * checks run. The policy classes hold decision rules that take all their inputs as arguments.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ZdoObjectType = ZDO.ObjectType;

namespace WelroNor.PrimeSwampNPCs
{
    /// <summary>
    /// Registration helpers; each throws on a missing donor or a failed structural check instead of
    /// registering a partly built prefab.
    /// </summary>
    static class NpcFactory
    {
        /// <summary>
        /// Prefab names used both to register and to look up these prefabs through Find.
        /// </summary>
        internal const string AnchorName = "PrimeSettlerAnchor";
        internal const string RagdollName = "PrimeSettlerRagdoll";
        /// <summary>
        /// Null or empty ids return null without asking Jotunn.
        /// </summary>
        internal static GameObject Find(string id)
            => string.IsNullOrEmpty(id) ? null : Jotunn.Managers.PrefabManager.Instance.GetPrefab(id);
        /// <summary>
        /// Shallow copy through object.MemberwiseClone, so setting m_prefab on a copy leaves the
        /// source entry in the Player's effect list unchanged.
        /// </summary>
        static EffectList.EffectData CopyEffect(EffectList.EffectData source)
        {
            return (EffectList.EffectData)typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(source, null);
        }
        /// <summary>
        /// Clones the first Player death effect whose prefab has a Ragdoll and turns it into the
        /// settler ragdoll.
        /// </summary>
        internal static void RegisterRagdoll()
        {
            var player = Find("Player").GetComponent<Player>();
            var humanRagdoll = player.m_deathEffects.m_effectPrefabs
                .FirstOrDefault(e => e.m_prefab && e.m_prefab.GetComponent<Ragdoll>());
            if (humanRagdoll == null)
            {
                throw new InvalidOperationException("Inspected native human ragdoll donor is unavailable.");
            }
            var ragdoll = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(RagdollName, humanRagdoll.m_prefab);
            var component = ragdoll.GetComponent<Ragdoll>();
            // Lifetime value for the settler ragdoll before its removal effect plays.
            component.m_ttl = 3f;
            component.m_dropItems = true;
            // Takes the Player's death effects that are not ragdolls and whose prefab names start
            // with "vfx". Register filters exactly these out of the settler's own death effects,
            // so they play when the ragdoll is removed and not at the moment of death.
            component.m_removeEffect = new EffectList
            {
                m_effectPrefabs = player.m_deathEffects.m_effectPrefabs
                    .Where(e => e.m_prefab && !e.m_prefab.GetComponent<Ragdoll>()
                        && e.m_prefab.name.StartsWith("vfx", StringComparison.Ordinal))
                    .Select(CopyEffect).ToArray()
            };
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(ragdoll);
        }
        /// <summary>
        /// Copies shared item data and gives the copy its own attack clones, so turning off
        /// m_hitFriendly changes only the copy and not the source item's attacks.
        /// </summary>
        internal static ItemDrop.ItemData.SharedData CopyShared(ItemDrop.ItemData.SharedData shared)
        {
            var copy = (ItemDrop.ItemData.SharedData)typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(shared, null);
            copy.m_attack = shared.m_attack.Clone();
            copy.m_secondaryAttack = shared.m_secondaryAttack.Clone();
            copy.m_attack.m_hitFriendly = false;
            copy.m_secondaryAttack.m_hitFriendly = false;
            return copy;
        }
        /// <summary>
        /// Builds a bare networked prefab that carries only a Transform, a ZNetView and a
        /// SettlementAnchor.
        /// </summary>
        internal static void RegisterAnchor()
        {
            var anchor = Jotunn.Managers.PrefabManager.Instance.CreateEmptyPrefab(AnchorName, false);
            // The check expects Jotunn to place a new prefab under an inactive container;
            // SetActive below toggles only the object's own flag.
            if (anchor.activeInHierarchy) { throw new InvalidOperationException("Expected inactive prefab container."); }
            // Components added to an inactive object do not get Awake until it is activated, so
            // the ZNetView settings below are in place first.
            anchor.SetActive(false);
            // Removes everything but the Transform, which Unity does not allow to be destroyed.
            foreach (var component in anchor.GetComponents<Component>())
            {
                if (!(component is Transform))
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
            var view = anchor.AddComponent<ZNetView>();
            view.m_persistent = true;
            view.m_distant = false;
            view.m_type = ZdoObjectType.Solid;
            anchor.AddComponent<SettlementAnchor>();
            anchor.SetActive(true);
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(anchor);
        }

        /// <summary>
        /// Builds one settler prefab from a definition. The human rig and visuals come from Player,
        /// while tag, layer and AI settings come from Dverger.
        /// </summary>
        internal static void Register(NpcDefinition definition)
        {
            var player = Find("Player");
            var donor = Find("Dverger");
            if (!player || !donor)
            {
                throw new InvalidOperationException("Required Player/Dverger donor missing.");
            }
            var clone = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(definition.Id, player);
            // Same inactive-container expectation as RegisterAnchor.
            if (!clone || clone.activeInHierarchy)
            {
                throw new InvalidOperationException("Refusing active Player clone.");
            }
            // Keeps the clone's own flag off while components are swapped; it is switched on only
            // after every check below passes.
            clone.SetActive(false);
            // Any exception destroys the half-built clone and rethrows, so nothing is left under
            // the definition's id.
            try
            {
            clone.tag = donor.tag;
            clone.layer = donor.layer;
            var natural = clone.GetComponent<Player>();
            // Snapshots public, writable, non-delegate fields declared directly on Character and
            // Humanoid before the Player component is destroyed. Fields declared on Player itself
            // are not carried over.
            var values = new[] { typeof(Character), typeof(Humanoid) }
                .SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsInitOnly && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                .ToDictionary(f => f, f => f.GetValue(natural));
            // Destroyed immediately so only one Character component exists when the check near the
            // end counts them.
            UnityEngine.Object.DestroyImmediate(natural);
            var humanoid = clone.AddComponent<PrimeSettlerHumanoid>();
            // Reflection can set these fields only because the new component is an instance of
            // their declaring types.
            foreach (var pair in values) { pair.Key.SetValue(humanoid, pair.Value); }
            // Runs after the humanoid is added, so the humanoid must be excluded. Only network
            // sync, equipment visuals and footsteps survive.
            foreach (var behaviour in clone.GetComponents<MonoBehaviour>())
            {
                if (behaviour != humanoid && !(behaviour is ZNetView) && !(behaviour is ZSyncTransform)
                    && !(behaviour is ZSyncAnimation) && !(behaviour is VisEquipment) && !(behaviour is FootStep))
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }
            humanoid.m_name = definition.DisplayName;
            humanoid.m_group = "PrimeSettlers";
            humanoid.m_faction = Character.Faction.Dverger;
            humanoid.m_health = definition.Health;
            // Only the swimmer profession swims; the AI's water avoidance below is switched to
            // match.
            if (definition.Id == "PrimeSwimmer") { humanoid.m_canSwim = true; }
            humanoid.m_boss = false;
            humanoid.m_defeatSetGlobalKey = "";
            // Clears every default and random gear list inherited from the Player snapshot.
            humanoid.m_defaultItems = Array.Empty<GameObject>();
            humanoid.m_randomWeapon = Array.Empty<GameObject>();
            humanoid.m_randomArmor = Array.Empty<GameObject>();
            humanoid.m_randomShield = Array.Empty<GameObject>();
            humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            humanoid.m_randomItems = Array.Empty<Humanoid.RandomItem>();
            humanoid.m_deathAnimation = false;
            // Complement of the ragdoll's removal effect. From a list like [ragdoll, vfx_a,
            // sfx_b], the settler keeps [settler ragdoll, sfx_b] and vfx_a plays on ragdoll
            // removal. A new list of copied entries is built rather than editing the one taken
            // from the Player component.
            humanoid.m_deathEffects = new EffectList
            {
                m_effectPrefabs = humanoid.m_deathEffects.m_effectPrefabs
                    .Where(e => e.m_prefab && (e.m_prefab.GetComponent<Ragdoll>()
                        || !e.m_prefab.name.StartsWith("vfx", StringComparison.Ordinal)))
                    .Select(e =>
                    {
                        var copy = CopyEffect(e);
                        if (copy.m_prefab.GetComponent<Ragdoll>())
                        {
                            // Resolves only after RegisterRagdoll has added the prefab.
                            copy.m_prefab = Find(RagdollName);
                        }
                        return copy;
                    }).ToArray()
            };
            var equipment = clone.GetComponent<VisEquipment>();
            equipment.m_isPlayer = true;
            // Cleared because the Player component was destroyed above.
            equipment.m_playerComponent = null;
            equipment.m_randomModelIndex = false;
            // Two passes are needed because CopyFields reads only fields declared directly on the
            // given type: first BaseAI's, then MonsterAI's own.
            var ai = clone.AddComponent<MonsterAI>();
            CopyFields(donor.GetComponent<MonsterAI>(), ai, typeof(BaseAI));
            CopyFields(donor.GetComponent<MonsterAI>(), ai, typeof(MonsterAI));
            ai.m_aggravatable = true;
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            ai.m_sleeping = false;
            ai.m_randomMoveRange = definition.WanderRadius;
            ai.m_maxChaseDistance = 24f;
            ai.m_avoidWater = definition.Id != "PrimeSwimmer";
            ai.m_avoidLand = false;
            // A fresh list, so the settler does not keep the reference copied from the donor's AI.
            ai.m_consumeItems = new List<ItemDrop>();
            ai.m_idleSoundChance = 0f;
            // Set once, by the first registered settler. It uses the Dverger's greeting effects
            // when they are non-empty, and the copied idle sound otherwise; later calls keep that
            // value.
            if (PrimeSwampNPCsPlugin.SpeechEffects == null)
            {
                var donorTalk = donor.GetComponent<NpcTalk>();
                PrimeSwampNPCsPlugin.SpeechEffects = donorTalk && donorTalk.m_randomGreetFX != null
                    && donorTalk.m_randomGreetFX.m_effectPrefabs.Length > 0
                    ? donorTalk.m_randomGreetFX : ai.m_idleSound;
            }
            clone.GetComponent<ZNetView>().m_persistent = true;
            clone.AddComponent<CharacterDrop>().m_drops = new List<CharacterDrop.Drop>();
            // The patches below recognise settlers by this component and its Profession.
            clone.AddComponent<NpcRuntime>().Profession = definition.Id;
            // Missing items in the pool lists only warn, but a missing outfit chest or legs item
            // throws. An empty id means no item in that slot.
            ValidateAssets(definition);
            foreach (var outfit in definition.Outfits)
            {
                foreach (var item in new[] { outfit.Chest, outfit.Legs })
                {
                    if (!string.IsNullOrEmpty(item) && (!Find(item) || !Find(item).GetComponent<ItemDrop>()))
                    { throw new InvalidOperationException(definition.Id + ": validated outfit asset unavailable: " + item); }
                }
            }
            // Last structural check before activation: one Character, not a player, and no ward or
            // controller left over from the Player prefab.
            if (clone.GetComponents<Character>().Length != 1 || humanoid.IsPlayer()
                || clone.GetComponent<Player>() || clone.GetComponent<PrivateArea>()
                || clone.GetComponent<PlayerController>())
            { throw new InvalidOperationException("Expected exactly one non-Player creature, no ward/controller."); }
            clone.SetActive(true);
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(clone);
            PrimeSwampNPCsPlugin.Log("REGISTERED " + definition.Id
                + " (human rig, scoped Dvergr AI; no Player controller/ward/PlayerBase effect).");
            }
            catch { UnityEngine.Object.Destroy(clone); throw; }
        }

        /// <summary>
        /// Copies public, writable, non-delegate fields declared on exactly this type.
        /// Reference-typed fields end up pointing at the source's objects.
        /// </summary>
        static void CopyFields(Component source, Component target, Type type)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (!field.IsInitOnly && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                {
                    field.SetValue(target, field.GetValue(source));
                }
            }
        }

        /// <summary>
        /// Warns for each listed item id that has no prefab or no ItemDrop, without removing it;
        /// null lists and empty ids are skipped.
        /// </summary>
        static void ValidateAssets(NpcDefinition d)
        {
            foreach (var set in new[] { d.MaleChest, d.FemaleChest, d.Legs, d.MaleHelmets, d.FemaleHelmets,
                                        d.CombatWeapons, d.Shields, d.PeaceItems })
            {
                if (set == null) { continue; }
                foreach (var id in set)
                {
                    if (!string.IsNullOrEmpty(id) && (!Find(id) || !Find(id).GetComponent<ItemDrop>()))
                    { PrimeSwampNPCsPlugin.Warn(d.Id + ": item not available; skipped: " + id); }
                }
            }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "RandomMovement", typeof(float), typeof(Vector3), typeof(bool))]
    static class FarmerIdleMovement
    {
        /// <summary>
        /// Returning false skips native random movement while the farmer or swimmer logic owns
        /// movement. Creatures without NpcRuntime resolve both checks to false, so native movement
        /// runs.
        /// </summary>
        static bool Prefix(BaseAI __instance) =>
            !(__instance.GetComponent<NpcRuntime>()?.OwnsFarmerMovement ?? false)
            && !(__instance.GetComponent<NpcRuntime>()?.OwnsSwimmerMovement ?? false);
    }
    [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
    static class FarmerCosmeticWork
    {
        /// <summary>
        /// While a cosmetic farm event is active, the native attack trigger is skipped, so a work
        /// swing does not act as an attack.
        /// </summary>
        static bool Prefix(Humanoid __instance) =>
            !(__instance.GetComponent<NpcRuntime>()?.CosmeticFarmEvent ?? false);
    }
    [HarmonyPatch(typeof(VisEquipment), "SetupCloth")]
    static class FarmerCloth
    {
        /// <summary>
        /// For settlers of supported professions, strips cloth simulation from the equipped item
        /// instance and returns false so native SetupCloth never runs. Every other character falls
        /// through to the native method.
        /// </summary>
        static bool Prefix(VisEquipment __instance, GameObject __0)
        {
            var runtime = __instance.GetComponent<NpcRuntime>();
            if (!runtime || !NpcCivilianPolicy.Supported(runtime.Profession)) { return true; }
            foreach (var item in __0.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Skips entries that Unity reports as null or destroyed.
                if (!item)
                {
                    continue;
                }

                var type = item.GetType().FullName;
                // Matched by full type name, so the patch needs no compile-time reference to these
                // types.
                if (type == "MagicaCloth2.MagicaCloth" || type == "PlayerClothWindShelter")
                {
                    // Disabled first because Destroy takes effect only at the end of the frame.
                    item.enabled = false;
                    UnityEngine.Object.Destroy(item);
                }
            }
            return false;
        }
    }
    /// <summary>
    /// Per-farmer phase timer that Advance steps once per tick. Danger interrupts the timer at any
    /// time, and after that it waits in Seeking until BeginWalk is called again.
    /// </summary>
    sealed class FarmerClock
    {
        internal FarmerPhase Phase;
        internal float Remaining;
        internal void BeginWalk(float seconds) { Phase = FarmerPhase.Walking; Remaining = seconds; }
        /// <summary>
        /// Example: after BeginWalk(5), Advance(2, no danger, arrived, pause 3) gives Pausing with
        /// 3 left. A later Advance(3) with a work opportunity gives Working with the work duration;
        /// when that runs out the phase becomes Seeking.
        /// </summary>
        internal void Advance(float dt, bool danger, bool arrived, float pause,
            float work, bool workOpportunity)
        {
            if (danger) { Phase = FarmerPhase.Interrupted; Remaining = 0f; return; }
            // The first calm tick after an interruption only moves to Seeking, so a farmer never
            // resumes in the middle of a phase.
            if (Phase == FarmerPhase.Interrupted) { Phase = FarmerPhase.Seeking; return; }
            if (Phase == FarmerPhase.Seeking) { return; }
            // Negative deltas are treated as zero, so time never runs backwards.
            Remaining -= Math.Max(0f, dt);
            if (Phase == FarmerPhase.Walking)
            {
                if (arrived) { Phase = FarmerPhase.Pausing; Remaining = pause; }
                else if (Remaining <= 0f) { Phase = FarmerPhase.Seeking; }
                return;
            }
            // Pausing and Working wait here until their time runs out.
            if (Remaining > 0f) { return; }
            if (Phase == FarmerPhase.Pausing && workOpportunity) { Phase = FarmerPhase.Working; Remaining = work; }
            else { Phase = FarmerPhase.Seeking; }
        }
    }
    static class NpcFarmerPolicy
    {
        /// <summary>
        /// Integer bit mixer: xor-shifts and multiplications that wrap modulo 2^32 in the default
        /// unchecked context.
        /// </summary>
        internal static uint Mix(uint value)
        {
            value ^= value >> 16; value *= 0x7feb352d;
            value ^= value >> 15; value *= 0x846ca68b;
            return value ^ (value >> 16);
        }
        /// <summary>
        /// A requested value of zero or more keeps only its low bit, so 2 gives 0 and 3 gives 1.
        /// Otherwise a mixed draw is scaled into [0, 1) and compared with femaleChance clamped to
        /// [0, 1]. A chance of 1 always gives 1, and a chance of 0 always gives 0.
        /// </summary>
        internal static int Gender(int requested, ref uint random, float femaleChance)
        {
            if (requested >= 0) { return requested & 1; }
            var draw = Mix(random ^ 0xaf31d987u);
            NpcPolicy.Next(ref random);
            return draw / 4294967296.0 < Math.Max(0f, Math.Min(1f, femaleChance)) ? 1 : 0;
        }
        /// <summary>
        /// Keeps the radius at least 1 below the defense radius, and never below 1. For example,
        /// configured 30 with defense 20 gives 19, and defense 1.5 gives 1.
        /// </summary>
        internal static float Radius(float configured, float defenseRadius)
            => Math.Max(1f, Math.Min(configured, defenseRadius - 1f));
        /// <summary>
        /// Squared comparison of an offset from the zone center, which avoids a square root.
        /// </summary>
        internal static bool InZone(float x, float z, float radius) => x * x + z * z <= radius * radius;
        /// <summary>
        /// Ground may lie at most maxDepth below the water level, and the slope may be at most 35.
        /// </summary>
        internal static bool SafeGround(float ground, float water, float maxDepth, float slope, bool clear, bool reachable)
            => ground >= water - maxDepth && slope <= 35f && clear && reachable;
        /// <summary>
        /// Consumes two draws. Taking the square root of the distance draw spreads points evenly
        /// over the disc's area for draws uniform on 0 to 1.
        /// </summary>
        internal static void Destination(ref uint random, float radius, out float x, out float z)
        {
            var angle = NpcPolicy.Unit(ref random) * Math.PI * 2d;
            var distance = Math.Sqrt(NpcPolicy.Unit(ref random)) * radius;
            x = (float)(Math.Cos(angle) * distance);
            z = (float)(Math.Sin(angle) * distance);
        }
    }
    static class NpcFinalPolicy
    {
        internal static bool Final(string id) => id == "PrimeWarrior" || id == "PrimeSwimmer";
        internal static bool OneHanded(string id) => id == "SwordIron" || id == "MaceIron" || id == "AxeIron";
        /// <summary>
        /// Non-swimmers accept any location, while the swimmer accepts only PrimeSwampWell1.
        /// </summary>
        internal static bool BathLocation(string location, string role)
            => role != "PrimeSwimmer" || location == "PrimeSwampWell1";
        /// <summary>
        /// Depth at most the limit, slope at most 30, and a height change of no more than 2.5 in
        /// either direction.
        /// </summary>
        internal static bool BathGround(float depth, float limit, float slope, bool clear, float heightDelta)
            => depth <= limit && slope <= 30f && clear && Math.Abs(heightDelta) <= 2.5f;
        internal static bool BathInside(float x, float z, float radius) => x * x + z * z <= radius * radius;
        /// <summary>
        /// A candidate must beat the current value by at least 0.25; for example, 1.2 against 1.0
        /// is rejected.
        /// </summary>
        internal static bool Safer(float candidate, float current) => candidate >= current + 0.25f;
    }
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    static class SettlerHudHostility
    {
        /// <summary>
        /// Redirects the relationship call inside EnemyHud.UpdateHuds to IsHostileForHud, using a
        /// plain Call because the replacement is static. Since this is an iterator, the match-count
        /// check throws only after every instruction has been handed back.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var native = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) });
            var matches = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(native))
                {
                    matches++;
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(SettlerHudHostility), nameof(IsHostileForHud));
                }
                yield return instruction;
            }
            if (matches != 1) { throw new InvalidOperationException("Prime NPC HUD: expected one native relationship query in EnemyHud.UpdateHuds; installed game layout changed."); }
        }
        /// <summary>
        /// When one side is a settler and the other a player, the HUD shows hostility only while
        /// the settler remembers that player as an offender. Every other pair goes through IsEnemy,
        /// which SettlerRelations also patches.
        /// </summary>
        static bool IsHostileForHud(Character a, Character b)
        {
            if (a && b)
            {
                var runtime = a.GetComponent<NpcRuntime>();
                if (runtime && b.IsPlayer()) { return runtime.RemembersOffender(b); }
                runtime = b.GetComponent<NpcRuntime>();
                if (runtime && a.IsPlayer()) { return runtime.RemembersOffender(a); }
            }
            return BaseAI.IsEnemy(a, b);
        }
    }
    static class NpcMeleePolicy
    {
        /// <summary>
        /// Native reach minus 0.4, clamped to [0.5, 1.2]. For example, 2.0 gives 1.2, 1.3 gives
        /// 0.9, and 0.7 gives 0.5.
        /// </summary>
        internal static float ContactRange(float nativeReach)
            => Math.Max(0.5f, Math.Min(1.2f, nativeReach - 0.4f));
        /// <summary>
        /// Every condition must hold: a player the settler may attack, no attack in progress, line
        /// of sight, contact range, and the interval elapsed.
        /// </summary>
        internal static bool Ready(bool authorizedPlayer, bool activeAttack, bool visible,
            float contactDistance, float reach, float sinceLast, float interval)
            => authorizedPlayer && !activeAttack && visible && contactDistance <= reach && sinceLast >= interval;
    }
    static class NpcOutfitPolicy
    {
        /// <summary>
        /// Base armor plus each listed item's armor from the callback; a null list returns the base
        /// armor.
        /// </summary>
        internal static float Protection(float baseArmor, IEnumerable<string> legacyItems, Func<string, float> sourceArmor)
        {
            var value = baseArmor;
            foreach (var item in legacyItems ?? Array.Empty<string>()) { value += sourceArmor(item); }
            return value;
        }
        internal static bool FullBody(string chest) => chest != null
            && (chest.StartsWith("ArmorDress", StringComparison.Ordinal) || chest == "ArmorHarvester2");
        /// <summary>
        /// Rules are checked in order and the first decisive one wins. For example, a gender-0
        /// outfit with chest "ArmorDress3" is rejected at the first rule for any profession except
        /// swimmer and priest.
        /// </summary>
        internal static bool Compatible(OutfitDefinition outfit, string profession)
        {
            // Rejects a missing outfit, a gender outside 0 or 1, null slots, and weights that are
            // not finite or that fall outside (0, 100].
            if (outfit == null || outfit.Gender < 0 || outfit.Gender > 1
                || outfit.Chest == null || outfit.Legs == null
                || float.IsNaN(outfit.Weight) || float.IsInfinity(outfit.Weight)
                || outfit.Weight <= 0f || outfit.Weight > 100f) { return false; }
            var chest = outfit.Chest;
            var legs = outfit.Legs;
            if (outfit.Gender == 0 && profession != "PrimeSwimmer" && profession != "PrimePriest"
                && (chest.StartsWith("ArmorDress", StringComparison.Ordinal) || !NpcClothingPolicy.LegItem(legs)))
            { return false; }
            if (profession == "PrimePriest") { return chest == "ArmorDress2" && legs == ""; }
            if (profession == "PrimeWarrior") { return chest == "ArmorIronChest" && legs == "ArmorIronLegs"; }
            if (profession == "PrimeSwimmer")
            {
                return chest == "" && legs == "";
            }
            // Original civilian professions accept only these numbered dress or tunic sets, or the
            // rag and leather combinations.
            if (NpcCivilianPolicy.Original(profession))
            {
                if ((outfit.Gender == 1 && (chest == "ArmorDress1" || chest == "ArmorDress4"
                    || chest == "ArmorDress7" || chest == "ArmorDress10") && legs == "")
                    || (outfit.Gender == 0 && (chest == "ArmorTunic1" || chest == "ArmorTunic4"
                    || chest == "ArmorTunic7" || chest == "ArmorTunic10") && NpcClothingPolicy.LegItem(legs)))
                { return true; }
                return (chest == "ArmorRagsChest" || chest == "ArmorLeatherChest")
                    && (legs == "ArmorRagsLegs" || legs == "ArmorLeatherLegs"
                        || legs == "ArmorTrollLeatherLegs");
            }
            if (chest.StartsWith("ArmorDress", StringComparison.Ordinal) || chest == "ArmorHarvester2")
            { return outfit.Gender == 1 && legs == ""; }
            if (chest.StartsWith("ArmorTunic", StringComparison.Ordinal) || chest == "ArmorHarvester1")
            { return outfit.Gender == 0 && NpcClothingPolicy.LegItem(legs); }
            if (chest == "ArmorRootChest") { return legs == "ArmorRootLegs"; }
            if (chest == "") { return profession == "PrimeWarrior" && legs == "ArmorIronLegs"; }
            // An iron chest may go with iron legs or with no legs.
            if (chest == "ArmorIronChest") { return legs == "ArmorIronLegs" || legs == ""; }
            return (chest == "ArmorRagsChest" || chest == "ArmorLeatherChest")
                && (legs == "ArmorRagsLegs" || legs == "ArmorLeatherLegs" || legs == "ArmorTrollLeatherLegs");
        }
        /// <summary>
        /// Weighted pick among outfits of the given gender that pass Compatible. For example, with
        /// weights 1 and 3 (total 4), a draw of 0.5 gives pick 2; after subtracting 1 it is still
        /// 1, and after subtracting 3 it is -2, so the second outfit wins.
        /// </summary>
        internal static OutfitDefinition Pick(NpcDefinition definition, int gender, ref uint random)
        {
            var entries = new List<OutfitDefinition>();
            foreach (var outfit in definition.Outfits ?? Array.Empty<OutfitDefinition>())
            {
                if (outfit.Gender == gender && Compatible(outfit, definition.Id)) { entries.Add(outfit); }
            }
            if (entries.Count == 0) { throw new InvalidOperationException(definition.Id + ": no validated outfit for model " + gender); }
            float total = 0f;
            foreach (var entry in entries) { total += entry.Weight; }
            var pick = NpcPolicy.Unit(ref random) * total;
            foreach (var entry in entries)
            {
                pick -= entry.Weight;
                if (pick < 0d) { return entry; }
            }
            // Fallback for a pick that never drops below zero, such as one equal to the total.
            return entries[entries.Count - 1];
        }
        /// <summary>
        /// Checks whether a stored appearance still matches some compatible outfit of its gender. A
        /// swimmer's record must also carry no armor, weapon, shield or peace item.
        /// </summary>
        internal static bool RecordCompatible(NpcDefinition definition, AppearanceRecord record)
        {
            if (record == null || record.Armor == null || record.Gender < 0 || record.Gender > 1) { return false; }
            if (definition.Id == "PrimeSwimmer")
            {
                if (record.Armor.Length != 0 || !string.IsNullOrEmpty(record.Weapon) || !string.IsNullOrEmpty(record.Shield) || !string.IsNullOrEmpty(record.Peace))
                {
                    return false;
                }
            }
            foreach (var outfit in definition.Outfits ?? Array.Empty<OutfitDefinition>())
            {
                if (outfit.Gender != record.Gender || !Compatible(outfit, definition.Id)) { continue; }
                // An empty slot in the outfit counts as already satisfied.
                bool chest = string.IsNullOrEmpty(outfit.Chest), legs = string.IsNullOrEmpty(outfit.Legs);
                int chestItems = 0, legItems = 0, helmets = 0;
                foreach (var item in record.Armor)
                {
                    // Each armor entry must be the outfit's chest, its legs, or an id starting
                    // with "Helmet", with at most one of each. An empty string matches none of
                    // these and rejects the outfit.
                    if (item == outfit.Chest && item != "") { chest = true; chestItems++; }
                    else if (item == outfit.Legs && item != "") { legs = true; legItems++; }
                    else if (item != null && item.StartsWith("Helmet", StringComparison.Ordinal)) { helmets++; }
                    else { chest = legs = false; break; }
                }
                if (chest && legs && chestItems <= 1 && legItems <= 1 && helmets <= 1) { return true; }
            }
            return false;
        }
    }
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    static class SettlerRelations
    {
        /// <summary>
        /// Settlers are never enemies of each other, nor of the named boar and neck clones,
        /// livestock, or Dverger-faction characters. Toward a player, the result follows IsAngryAt;
        /// all other pairs fall through to the native check.
        /// </summary>
        static bool Prefix(Character a, Character b, ref bool __result)
        {
            // Null or self pairs go to the native method.
            if (!a || !b || a == b) { return true; }
            var ar = a.GetComponent<NpcRuntime>();
            var br = b.GetComponent<NpcRuntime>();
            if (!ar && !br) { return true; }
            if (ar && br) { __result = false; return false; }
            var npc = ar ? ar : br;
            var other = ar ? b : a;
            var otherName = other.gameObject.name;
            // Instantiated objects carry Unity's "(Clone)" suffix, so the names are compared with
            // it.
            if (otherName == "PrimeBoar(Clone)" || otherName == "PrimeNeck(Clone)"
                || NpcRuntime.Livestock(other) || other.GetFaction() == Character.Faction.Dverger)
            { __result = false; return false; }
            if (other.IsPlayer())
            {
                __result = npc.IsAngryAt(other);
                return false;
            }
            return true;
        }
    }
}
