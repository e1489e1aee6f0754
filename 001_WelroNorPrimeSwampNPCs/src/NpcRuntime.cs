/*
 * Drives one humanoid NPC on the networked game object: it builds the NPC's look and gear, runs
 * its defence and civilian work routines, and relays its speech. Only the owner of the object's
 * ZDO acts; other peers rebuild the look from a JSON record stored in the ZDO and read a synced
 * combat flag. Update ticks every quarter second and handles setup, equipment, speech and
 * reactions. The internal methods that take a dt argument (targeting, movement, melee, farmer and
 * swimmer routines) are entry points stepped from outside Update. Speech and reaction lines go
 * from the owner to the server peer, which checks them, books a slot in a shared spacing gate and
 * then sends them to every peer. Harmony AccessTools delegates and field refs reach members of the
 * game's AI, equipment and network classes that are not public.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WelroNor.PrimeSwampNPCs {
    /// <summary>
    /// Component state is split between plain fields, which only the owner keeps current, and ZDO
    /// keys prefixed "PrimeNPC_", which every peer can read.
    /// </summary>
    public sealed class NpcRuntime : MonoBehaviour {
        internal ZNetView View;
        internal Humanoid Human;
        internal MonsterAI AI;
        internal NpcDefinition Definition;
        internal ItemDrop.ItemData Weapon, Arrow;
        /// <summary>
        /// Seconds until AuditAppearance runs; any negative value means no audit is pending.
        /// Initialize and each equipment change set it to 0.5, and Update takes 0.25 off per tick,
        /// so it goes 0.5 → 0.25 → 0 → −0.25 and the audit runs on the third owner tick.
        /// </summary>
        private float appearanceAudit = -1f;
        internal AppearanceRecord Look;
        private ItemDrop.ItemData shield, peace, torch;
        private VisEquipment visuals;
        private ZSyncAnimation animationSync;
        private Animator animator;
        /// <summary>
        /// random is the state that NpcPolicy helpers advance by ref; Initialize seeds it from the
        /// profession and identity, where identity is the hash of the ZDO uid. The same uid always
        /// gives the same starting state, so a rebuilt look is repeatable.
        /// </summary>
        uint random, identity;
        /// <summary>
        /// timer spaces Update ticks 0.25 s apart, workTimer counts down to the next idle work
        /// animation, and threatScan limits the search for a new target to once per second.
        /// </summary>
        float timer, workTimer, threatScan;
        /// <summary>
        /// inventoryBuilt stays false on a peer that set itself up without ownership. That lets
        /// Update run Initialize again, with the full inventory build, once this peer becomes
        /// owner. wasOwner holds the previous tick's ownership so that gaining it can be detected.
        /// </summary>
        bool initialized, wasOwner, canWork, inventoryBuilt;
        string workTrigger;
        Character danger;
        /// <summary>
        /// returning means heading back to Home after a leash break or a rejected target. fleeing
        /// is recomputed on each targeting pass.
        /// </summary>
        bool returning, fleeing;
        /// <summary>
        /// Whether the previous owner tick was in combat or fleeing; Update uses it to stamp
        /// PrimeNPC_recentDanger when danger ends.
        /// </summary>
        bool hadDanger;
        /// <summary>
        /// Last hand-equipment mode applied: 0 is peace gear, 1 is torch, 2 is combat. −1 matches
        /// no mode, so the next Equip call always re-equips.
        /// </summary>
        int equipmentMode = -1;
        /// <summary>
        /// Shared by all NPCs so AlertNearby can reach neighbours; entries are added in Start and
        /// removed on death or destroy.
        /// </summary>
        internal static readonly List<NpcRuntime> Instances = new List<NpcRuntime>();
        /// <summary>
        /// Bound once for the type; it is called with the MonsterAI instance as its first argument.
        /// </summary>
        internal static readonly Action<MonsterAI, Character> SetTarget =
            AccessTools.MethodDelegate<Action<MonsterAI, Character>>(AccessTools.Method(typeof(MonsterAI), "SetTarget"));
        readonly List<Character> candidates = new List<Character>();
        internal static readonly Action<BaseAI, Vector3> SetPatrol = AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) }));
        /// <summary>
        /// Writing null through this ref clears the AI's creature target directly, without going
        /// through any MonsterAI method.
        /// </summary>
        static readonly AccessTools.FieldRef<MonsterAI, Character> Target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        static readonly AccessTools.FieldRef<VisEquipment, int> RenderedLegHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
        static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StaticTargetField = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        static readonly Action<VisEquipment> RefreshBody = AccessTools.MethodDelegate<Action<VisEquipment>>(AccessTools.Method(typeof(VisEquipment), "UpdateBaseModel"));
        /// <summary>
        /// Integer ZDO key read once by reflection from the game's ZDOVars table; ApplyModel and
        /// PrepareRagdoll write the model index under it.
        /// </summary>
        static readonly int ModelIndexKey = (int)AccessTools.Field(AccessTools.TypeByName("ZDOVars"), "s_modelIndex").GetValue(null);
        static readonly int AggravatedKey = (int)AccessTools.Field(AccessTools.TypeByName("ZDOVars"), "s_aggravated").GetValue(null);
        /// <summary>
        /// Cleared in Initialize after the inventory is emptied, so these slots no longer point at
        /// items that were removed.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        /// <summary>
        /// Owner-only check of the rendered meshes. With diagnostics on it logs the model, leg
        /// hash, leg texture and each mesh. Outlier warnings are written whatever the setting.
        /// </summary>
        void AuditAppearance() {
            if (!initialized || !View || !View.IsValid() || !View.IsOwner()) return;
            if (PrimeSwampNPCsPlugin.AppearanceDiagnostics.Value)
                PrimeSwampNPCsPlugin.Log("APPEARANCE_STATE " + Profession + " model=" + Look.Gender + " clothing=" + string.Join(",", Look.Armor) + " work=" + Look.Peace + " right=" + (Human.RightItem?.m_dropPrefab ? Human.RightItem.m_dropPrefab.name : "none"));
            if (PrimeSwampNPCsPlugin.AppearanceDiagnostics.Value) {
                string legItem = Array.Find(Look.Armor, NpcClothingPolicy.LegItem) ?? "";
                // A missing leg item gives an expected hash of 0; otherwise the expected hash is
                // the item name's stable hash, which is compared with the hash VisEquipment last
                // rendered.
                int expectedHash = legItem == "" ? 0 : legItem.GetStableHashCode();
                PrimeSwampNPCsPlugin.Log("APPEARANCE_LEG_HASH " + Profession + " expected=" + expectedHash + " rendered=" + RenderedLegHash(visuals) + " match=" + (expectedHash == RenderedLegHash(visuals)));
            }
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>()) {
                // Only enabled, active mesh and skinned-mesh renderers count, so particle and line
                // renderers never show up as outliers.
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer) || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                string path = renderer.name;
                // Builds a slash path of object names from the renderer up to, but not including,
                // this NPC's root.
                for (Transform parent = renderer.transform.parent; parent && parent != transform; parent = parent.parent) path = parent.name + "/" + path;
                if (PrimeSwampNPCsPlugin.AppearanceDiagnostics.Value) {
                    if (renderer.name == "body") {
                        foreach (Material material in renderer.sharedMaterials) {
                            if (!material || !material.HasProperty("_LegsTex")) continue;
                            string legItem = Array.Find(Look.Armor, NpcClothingPolicy.LegItem) ?? "";
                            // The expected legs texture comes from the leg item prefab's armour
                            // material; with no leg item both sides may be null, and the log then
                            // reports a match.
                            Material source = legItem == "" ? null : NpcFactory.Find(legItem)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_armorMaterial;
                            Texture expected = source && source.HasProperty("_LegsTex") ? source.GetTexture("_LegsTex") : null;
                            Texture rendered = material.GetTexture("_LegsTex");
                            PrimeSwampNPCsPlugin.Log("APPEARANCE_LEG_TEXTURE " + Profession + " source=" + (expected ? expected.name : "none") + " body=" + (rendered ? rendered.name : "none") + " match=" + (expected == rendered));
                        }
                    }
                    // Counts bones of a skinned mesh that lie outside this NPC's hierarchy, which
                    // would mean the mesh follows some other skeleton.
                    int foreignBones = 0;
                    SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                    if (skinned != null)
                        foreach (Transform bone in skinned.bones)
                            if (bone && !bone.IsChildOf(transform)) foreignBones++;
                    PrimeSwampNPCsPlugin.Log("APPEARANCE_MESH " + Profession + " mesh=" + path + " bounds=" + renderer.bounds + " scale=" + renderer.transform.lossyScale + " foreignBones=" + foreignBones);
                }
                // A mesh passes when its bounds extents measure at most 6 and its centre lies
                // within 6 of the root. For example, extents (1,1,1) have magnitude 1.73 and pass
                // at 2 m away, while extents (5,5,2) have magnitude 7.3 and raise a warning.
                if (renderer.bounds.extents.magnitude <= 6f && Vector3.Distance(renderer.bounds.center, transform.position) <= 6f) continue;
                PrimeSwampNPCsPlugin.Warn("APPEARANCE_OUTLIER " + Profession + " mesh=" + path + " bounds=" + renderer.bounds + " work=" + Look.Peace + " chest/legs=" + string.Join(",", Look.Armor));
            }
        }
        /// <summary>
        /// Read from the ZDO on each access; until Initialize stores PrimeNPC_home it falls back to
        /// the current position, so Home moves with the NPC until then.
        /// </summary>
        internal Vector3 Home { get { return View.GetZDO().GetVec3("PrimeNPC_home", transform.position); } }
        /// <summary>
        /// Aggravation is a single flag on the AI and is not tied to a particular player, so every
        /// player counts as an offender while it is set.
        /// </summary>
        internal bool RemembersOffender(Character other) {
            return other && other.IsPlayer() && AI && AI.IsAggravated();
        }
        internal bool IsAngryAt(Character other) { return RemembersOffender(other); }
        /// <summary>
        /// A character counts as provoking only while its ZDOID is the stored threat and
        /// PrimeNPC_threatUntil, in network ticks, is still ahead of Now.
        /// </summary>
        bool Provoked(Character other) { return other && View.GetZDO().GetZDOID("PrimeNPC_threat") == other.GetZDOID() && View.GetZDO().GetLong("PrimeNPC_threatUntil", 0L) > Now; }
        /// <summary>
        /// Tamed creatures that are neither players nor NPCs of this kind; ImmediateThreat treats
        /// them as victims worth defending.
        /// </summary>
        internal static bool Livestock(Character c) {
            return c && !c.IsPlayer() && !c.GetComponent<NpcRuntime>() && c.IsTamed();
        }
        /// <summary>
        /// An enemy is an immediate threat when its own AI targets this NPC, another NPC of this
        /// kind or livestock, and that victim is within ThreatRadius. Squared values are compared:
        /// with ThreatRadius 10, a victim 8 m away gives 64 ≤ 100, which is a threat.
        /// </summary>
        bool ImmediateThreat(Character enemy) {
            Character actor = enemy.GetBaseAI() ? enemy.GetBaseAI().GetTargetCreature() : null;
            return actor && !actor.IsDead() && (actor == Human || actor.GetComponent<NpcRuntime>() || Livestock(actor)) &&
                ((actor.transform.position - enemy.transform.position).sqrMagnitude <= Definition.ThreatRadius * Definition.ThreatRadius);
        }
        /// <summary>
        /// Single gate for both keeping a current target and choosing a new one, so both paths
        /// follow the same rules.
        /// </summary>
        bool Allowed(Character target) {
            // The altar checks do nothing for professions other than priests; for a priest, either
            // the NPC's own spot or the target being near an altar rules the target out.
            if (!target || target.IsDead() || target.GetHealth() <= 0f || target == Human || !PriestAltarSafe(transform.position) || !PriestTargetSafe(target)) return false;
            // Additional civilians, warriors and swimmers leave the AnimalsVeg faction alone
            // unless that creature provoked them or is attacking someone they protect.
            if ((NpcCivilianPolicy.Additional(Profession) || Profession == "PrimeWarrior" || Profession == "PrimeSwimmer") && target.GetFaction() == Character.Faction.AnimalsVeg && !Provoked(target) && !ImmediateThreat(target)) return false;
            // The remaining decision goes to NpcBehaviorPolicy.Defend, using the distances of the
            // NPC and the target from Home rather than from each other.
            return NpcBehaviorPolicy.Defend(BaseAI.IsEnemy(Human, target), Provoked(target), ImmediateThreat(target), NpcBehaviorPolicy.Proactive(Profession), target.IsPlayer(), IsAngryAt(target), Vector3.Distance(transform.position, Home), Vector3.Distance(target.transform.position, Home), Definition.DefenseRadius);
        }
        /// <summary>
        /// Owner-side targeting pass. The see and hear outputs report on the target kept after the
        /// pass and are forced false while fleeing.
        /// </summary>
        internal void UpdateDefensiveTarget(float dt, out bool see, out bool hear) {
            see = hear = false;
            if (!initialized || !View.IsOwner() || Human.IsDead()) { Target(AI) = null; return; }
            // Cleared on every pass so the AI never keeps a static (non-creature) target.
            StaticTargetField(AI) = null;
            // A priest standing inside an altar zone drops any target and walks home.
            if (Profession == "PrimePriest" && !PriestAltarSafe(transform.position)) { Target(AI) = null; returning = true; }
            Character current = AI.GetTargetCreature();
            if (current && !Allowed(current)) { Target(AI) = null; returning = true; }
            threatScan -= dt;
            // A new target is searched for only when none is held and the one-second scan timer
            // has run out.
            if (!AI.GetTargetCreature() && threatScan <= 0f) {
                threatScan = 1f;
                candidates.Clear();
                // Candidates are gathered around Home, not around the NPC, so the defended area
                // stays fixed while the NPC moves.
                Character.GetCharactersInRange(Home, Definition.DefenseRadius, candidates);
                Character best = null; float score = float.MaxValue;
                foreach (Character c in candidates) {
                    // Of the allowed candidates the AI can see or hear, the nearest to the NPC
                    // wins; squared distances are compared.
                    if (!Allowed(c) || (!AI.CanSeeTarget(c) && !AI.CanHearTarget(c))) continue;
                    float distance = (c.transform.position - transform.position).sqrMagnitude;
                    if (distance < score) { score = distance; best = c; }
                }
                if (best) {
                    SetTarget(AI, best);
                    returning = false;
                    // An attacker that is threatening someone but has not yet been recorded is
                    // stored as the threat for 150,000,000 ticks, which is 15 s at 10,000,000
                    // ticks per second.
                    if (ImmediateThreat(best) && !Provoked(best)) {
                        View.GetZDO().Set("PrimeNPC_threat", best.GetZDOID());
                        View.GetZDO().Set("PrimeNPC_threatUntil", Now + 150000000L);
                    }
                }
            }
            Character actor = AI.GetTargetCreature();
            // For contact weapons the AI attack range depends on the target: against players it
            // comes from NpcCivilianPolicy.ContactRange, and against anything else it is a flat 2.
            if (Weapon != null && NpcProfessionPolicy.ContactWeapon(Profession, Look.Weapon))
                Weapon.m_shared.m_aiAttackRange = actor && actor.IsPlayer() ? NpcCivilianPolicy.ContactRange(Look.Weapon, Weapon.m_shared.m_attack.m_attackRange) : 2f;
            if (actor) {
                // danger keeps the last target after the target is cleared, so the flee check and
                // OverrideDefensiveMovement can still react to it.
                see = AI.CanSeeTarget(actor); hear = AI.CanHearTarget(actor); danger = actor;
                if (see || hear) SetAlert(AI, true);
            }
            else if (!fleeing) SetAlert(AI, false);
            // Fleeing is decided again on every pass. Danger counts while a target is held or the
            // remembered danger is still a live provocation.
            fleeing = NpcBehaviorPolicy.Flee(Profession, Human.GetHealthPercentage(), Definition.RetreatHealthFraction, actor || (danger && Provoked(danger)));
            // Fleeing and targeting exclude each other: the target is dropped and the outputs
            // cleared so the AI does not chase.
            if (fleeing) { Target(AI) = null; see = hear = false; }
            if (InCombat || fleeing || returning) InterruptFarmerRoutine();
            Equip(InCombat);
        }
        /// <summary>
        /// Owner-side movement that runs on top of the AI's own movement. Swimmers return at once
        /// because UpdateSwimmerActivity moves them.
        /// </summary>
        internal void OverrideDefensiveMovement(float dt) {
            if (!initialized || !View || !View.IsValid() || !View.IsOwner() || Human.IsDead()) return;
            if (Profession == "PrimeSwimmer") return;
            // Leaving the defence circle around Home drops the target and starts the walk back;
            // this is the leash.
            if ((transform.position - Home).sqrMagnitude > Definition.DefenseRadius * Definition.DefenseRadius) { Target(AI) = null; returning = true; }
            // While fleeing a live provoker, the NPC runs home unless it is already within 3 m of
            // Home and the provoker within 5 m, and only then runs away. With DefenseRadius 20, an
            // NPC 2 m from Home and a provoker 4 m away runs, because 2 < 17. Otherwise a pending
            // return ends once MoveTo reports arrival.
            if (fleeing && danger && Provoked(danger)) { Equip(false); if (Vector3.Distance(transform.position, Home) > 3f || Vector3.Distance(danger.transform.position, Home) > 5f) MoveTo(AI, dt, Home, 2f, true); else if (Vector3.Distance(transform.position, Home) < Definition.DefenseRadius - 3f) RunAway(AI, dt, danger.transform.position); else MoveTo(AI, dt, Home, 2f, true); }
            else if (returning && MoveTo(AI, dt, Home, 2f, true)) returning = false;
        }
        /// <summary>
        /// Only damage from non-players alerts neighbours, and only those in the same settlement
        /// key; damage from players leaves neighbours alone here.
        /// </summary>
        internal void DamageAccepted(Character attacker) {
            if (!attacker || !View || !View.IsValid() || !View.IsOwner() || Human.IsDead()) return;
            if (!attacker.IsPlayer()) AlertNearby(transform.position, attacker, View.GetZDO().GetString("PrimeNPC_settlement", ""));
        }
        /// <summary>
        /// Hooked to the Humanoid death event. The pose cancel is not broadcast, and the dead flag
        /// is written only by the owner.
        /// </summary>
        void NativeDeath() {
            InterruptFarmerRoutine(false);
            if (View && View.IsValid() && View.IsOwner()) View.GetZDO().Set("PrimeNPC_dead", true);
            Instances.Remove(this); enabled = false;
        }
        /// <summary>
        /// Farmers rebuild their settings from live config values on each read, reusing one
        /// instance; other professions return their definition's activity, which may be null.
        /// </summary>
        private CivilianActivity ActivitySettings {
            get {
                if (Profession != "PrimeFarmer") return Definition?.Activity;
                farmerSettings.Enabled = PrimeSwampNPCsPlugin.FarmerActivityEnabled.Value;
                farmerSettings.Radius = PrimeSwampNPCsPlugin.FarmerWorkRadius.Value;
                farmerSettings.MinimumTravelDistance = PrimeSwampNPCsPlugin.FarmerTravelMinimum.Value;
                farmerSettings.WalkTimeoutSeconds = PrimeSwampNPCsPlugin.FarmerWalkTimeout.Value;
                farmerSettings.IdleMinimumSeconds = PrimeSwampNPCsPlugin.FarmerIdleMinimum.Value;
                farmerSettings.IdleMaximumSeconds = PrimeSwampNPCsPlugin.FarmerIdleMaximum.Value;
                farmerSettings.WorkMinimumSeconds = PrimeSwampNPCsPlugin.FarmerWorkMinimum.Value;
                farmerSettings.WorkMaximumSeconds = PrimeSwampNPCsPlugin.FarmerWorkMaximum.Value;
                farmerSettings.WorkChance = PrimeSwampNPCsPlugin.FarmerWorkChance.Value;
                farmerSettings.MaximumWaterDepth = PrimeSwampNPCsPlugin.FarmerWaterDepth.Value;
                return farmerSettings;
            }
        }
        /// <summary>
        /// True only for an owned, live, supported civilian with enabled settings that is not
        /// fighting, fleeing or returning home; if any condition fails, UpdateFarmerActivity
        /// interrupts the routine.
        /// </summary>
        internal bool OwnsFarmerMovement {
            get {
                return NpcCivilianPolicy.Supported(Profession) && initialized && View && View.IsValid() && View.IsOwner() && ActivitySettings != null && ActivitySettings.Enabled && !Human.IsDead() && !InCombat && !fleeing && !returning;
            }
        }
        /// <summary>
        /// Stays true for 2 s after a pose trigger or cancel, so the work animation counts as
        /// cosmetic while it plays out.
        /// </summary>
        internal bool CosmeticFarmEvent { get { return NpcCivilianPolicy.Supported(Profession) && !InCombat && (farmClock.Phase == FarmerPhase.Working || Time.time < farmPoseSafetyUntil); } }
        /// <summary>
        /// Zeroing farmRetry lets the next update search for a destination at once.
        /// </summary>
        void ResetFarmerRoutine() {
            if (!NpcCivilianPolicy.Supported(Profession)) return;
            InterruptFarmerRoutine();
            farmRetry = 0f;
        }
        /// <summary>
        /// Puts back the path agent type saved when the routine began and marks the last path
        /// search as long ago, so a new route is searched for under the restored agent.
        /// </summary>
        void RestoreFarmAgent() {
            if (!farmAgentChanged || !AI) return;
            AI.m_pathAgentType = originalFarmAgent;
            LastFarmPath(AI) = -1000f;
            farmAgentChanged = false;
        }
        /// <summary>
        /// The Advance call with zero time and its second flag set returns the clock out of its
        /// current phase. The pose is cancelled only if the clock was in the Working phase.
        /// </summary>
        void InterruptFarmerRoutine(bool broadcast = true) {
            if (!NpcCivilianPolicy.Supported(Profession)) return;
            bool working = farmClock.Phase == FarmerPhase.Working;
            farmClock.Advance(0f, true, false, 0f, 0f, false);
            RestoreFarmAgent();
            if (working) CancelFarmPose(broadcast);
        }
        /// <summary>
        /// Sets a 2 s safety window before clearing triggers and states; the RPC lets every peer
        /// clear the same pose on its own animator.
        /// </summary>
        void CancelFarmPose(bool broadcast) {
            farmPoseSafetyUntil = Time.time + 2f;
            ClearFarmPose();
            if (broadcast && View && View.IsValid() && View.IsOwner())
                View.InvokeRPC(ZNetView.Everybody, "PrimeNPC_CancelFarmPose");
        }
        /// <summary>
        /// Remote cancels are obeyed only when they come from the current ZDO owner.
        /// </summary>
        void OnCancelFarmPose(long sender) {
            if (View && View.IsValid() && sender == View.GetZDO().GetOwner()) {
                farmPoseSafetyUntil = Time.time + 2f;
                ClearFarmPose();
            }
        }
        /// <summary>
        /// Resets the work triggers for the profession and forces the animator back to movement if
        /// it is in a work state. The upper body and scything states are left alone while a real
        /// attack is still running.
        /// </summary>
        void ClearFarmPose() {
            if (!animator) return;
            if (Profession == "PrimeFarmer") { animator.ResetTrigger("swing_hoe"); animator.ResetTrigger("scything"); }
            else { animator.ResetTrigger("swing_hammer"); animator.ResetTrigger("fishingrod_throw"); }
            if (NpcCivilianPolicy.Additional(Profession)) {
                animator.ResetTrigger(workTrigger);
                // A witch caught in the fireball_to_idle state is sent straight back to movement.
                if (Profession == "PrimeWitch" && animator.GetCurrentAnimatorStateInfo(0).IsName("Base Layer.fireball_to_idle")) animator.Play("Base Layer.Movement", 0, 0f);
                string state = NpcProfessionPolicy.WorkState(Profession);
                if (!string.IsNullOrEmpty(state) && animator.GetCurrentAnimatorStateInfo(0).IsName(state)) animator.Play("Base Layer.Movement", 0, 0f);
            }
            if (Profession == "PrimeWarrior") { animator.ResetTrigger("emote_point"); if (animator.GetCurrentAnimatorStateInfo(0).IsName("Base Layer.Emotes.Emote_point")) animator.Play("Base Layer.Movement", 0, 0f); }
            Attack attack = CurrentAttack(Human);
            // Returning here keeps an attack in progress from being cut off by the state resets
            // below.
            if (attack != null && !attack.IsDone()) return;
            if (animator.GetCurrentAnimatorStateInfo(0).IsName("Base Layer.Scything")) animator.Play("Base Layer.Movement", 0, 0f);
            int layer = animator.GetLayerIndex("upperbody");
            if (Profession != "PrimeFarmer" && animator.GetCurrentAnimatorStateInfo(0).IsName("Base Layer.Fishing throw")) animator.Play("Base Layer.Movement", 0, 0f);
            // Only farmers, commoners and sculptors use the upper-body layer here; it is reset to
            // its empty state when a hoe swing, or a hammer swing for the latter two, is playing.
            if (layer >= 0 && (animator.GetCurrentAnimatorStateInfo(layer).IsName("upperbody.swing_hoe") || ((Profession == "PrimeCommoner" || Profession == "PrimeSculptor") && animator.GetCurrentAnimatorStateInfo(layer).IsName("upperbody.swing_hammer")))) animator.Play("upperbody.None", layer, 0f);
        }
        /// <summary>
        /// One step of the civilian routine. Ownership is checked first, then the range from Home,
        /// walking, the start and end of work, the pose triggers and, in the Seeking phase, the
        /// search for a new destination.
        /// </summary>
        internal void UpdateFarmerActivity(float dt) {
            if (!NpcCivilianPolicy.Supported(Profession)) return;
            if (!OwnsFarmerMovement) { InterruptFarmerRoutine(); return; }
            CivilianActivity settings = ActivitySettings;
            // Once per routine the original path agent type is saved and replaced with a no-swim
            // humanoid agent; RestoreFarmAgent undoes this.
            if (!farmAgentChanged) { originalFarmAgent = AI.m_pathAgentType; AI.m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim; LastFarmPath(AI) = -1000f; farmAgentChanged = true; }
            Equip(false);
            // NpcFarmerPolicy.Radius combines the work radius with the defence radius.
            float radius = NpcFarmerPolicy.Radius(settings.Radius, Definition.DefenseRadius);
            Vector3 outside = transform.position - Home; outside.y = 0f;
            // Straying past the horizontal work radius cancels any work pose and starts a timed
            // walk back to Home.
            if (outside.sqrMagnitude > radius * radius) { CancelIfWorking(); farmClock.BeginWalk(settings.WalkTimeoutSeconds); farmDestination = Home; }
            bool reached = false;
            // MoveTo uses a 0.7 m arrival tolerance and returns true on arrival; in any phase
            // other than walking the AI is stopped.
            if (farmClock.Phase == FarmerPhase.Walking) reached = MoveTo(AI, dt, farmDestination, 0.7f, false); else FarmStop(AI);
            // On arrival, fishers search again for water next to where they actually ended up.
            if (reached && settings.Mode == "Fishing") civilianShore = FindCivilianShore(transform.position, settings, out civilianWaterFacing);
            FarmerPhase before = farmClock.Phase;
            // A rest time is drawn only on the step that finishes a walk.
            float rest = before == FarmerPhase.Walking && reached ? FarmDuration(settings.IdleMinimumSeconds, settings.IdleMaximumSeconds) : 0f;
            // Work starts only as the pause runs out within this step (Remaining ≤ dt), the
            // animator has the trigger, the mode's conditions hold, the NPC stands on dry ground,
            // and a random roll falls below WorkChance.
            bool startWork = before == FarmerPhase.Pausing && farmClock.Remaining <= dt && canWork && animationSync && NpcCivilianPolicy.CanWork(settings.Mode, civilianShore) && Human.IsOnGround() && !Human.IsSwimming() && NpcPolicy.Unit(ref random) < settings.WorkChance;
            farmClock.Advance(dt, false, reached, rest, startWork ? FarmDuration(settings.WorkMinimumSeconds, settings.WorkMaximumSeconds) : 0f, startWork);
            // Any move out of Working, for example when the work time runs out, cancels the pose
            // on every peer.
            if (before == FarmerPhase.Working && farmClock.Phase != before) CancelFarmPose(true);
            if (farmClock.Phase == FarmerPhase.Working) {
                if (settings.Mode == "Fishing" && civilianShore) Human.SetLookDir(civilianWaterFacing);
                // Entering Working zeroes the pose timer so the first trigger fires at once; after
                // that the trigger repeats every 3 s.
                farmPoseTimer -= dt; if (before != FarmerPhase.Working) farmPoseTimer = 0f;
                // A farmer's trigger must be a hoe swing or scything; other professions need the
                // trigger that matches their mode and peace item.
                if (farmPoseTimer <= 0f && canWork && animationSync && NpcCivilianPolicy.CanWork(settings.Mode, civilianShore) && Human.IsOnGround() && !Human.IsSwimming() && !Human.InAttack() &&
                    (Profession == "PrimeFarmer" ? workTrigger == "swing_hoe" || workTrigger == "scything" : workTrigger == NpcCivilianPolicy.WorkTrigger(settings.Mode, Look.Peace))) {
                    farmPoseSafetyUntil = Time.time + 2f;
                    animationSync.SetTrigger(workTrigger); farmPoseTimer = 3f;
                }
            }
            if (farmClock.Phase != FarmerPhase.Seeking) return;
            // Destination searches happen at most once every 3 s.
            farmRetry -= dt; if (farmRetry > 0f) return; farmRetry = 3f;
            bool wantsShore = settings.Mode == "Fishing" && NpcPolicy.Unit(ref random) < settings.ShoreChance;
            // Up to four random points are tried. When shore is wanted, the first three must have
            // water nearby, and the fourth is taken if it passes the other checks. If none
            // qualifies, the clock stays in Seeking and the search runs again on the next retry.
            for (int attempt = 0; attempt < 4; attempt++) {
                float x, z; NpcFarmerPolicy.Destination(ref random, radius, out x, out z);
                Vector3 point = Home + new Vector3(x, 0f, z);
                Vector3 offset = point - transform.position; offset.y = 0f;
                // Points closer than MinimumTravelDistance or failing the ground and path checks
                // are skipped; the safety check also snaps the point's height to the ground.
                if (offset.magnitude < settings.MinimumTravelDistance || !FarmDestinationSafe(ref point)) continue;
                bool shore = settings.Mode == "Fishing" && FindCivilianShore(point, settings, out civilianWaterFacing);
                if (wantsShore && !shore && attempt < 3) continue;
                civilianShore = shore; farmDestination = point; farmClock.BeginWalk(settings.WalkTimeoutSeconds); return;
            }
        }
        void CancelIfWorking() { if (farmClock.Phase == FarmerPhase.Working) CancelFarmPose(true); }
        /// <summary>
        /// With u the Unit value, the result is minimum + u·(maximum − minimum); for 5–10 s and u =
        /// 0.4 it is 7 s. A maximum below the minimum always gives the minimum.
        /// </summary>
        float FarmDuration(float minimum, float maximum) { return minimum + (float)NpcPolicy.Unit(ref random) * Mathf.Max(0f, maximum - minimum); }
        /// <summary>
        /// Snaps the point to ground height, then requires terrain under it, a free 0.3 m capsule
        /// from 0.5 to 1.5 m above it, acceptable ground by policy and a path from the NPC.
        /// </summary>
        bool FarmDestinationSafe(ref Vector3 point) {
            if (!ZoneSystem.instance || !Heightmap.FindHeightmap(point) || !PriestAltarSafe(point)) return false;
            point.y = ZoneSystem.instance.GetGroundHeight(point);
            int mask = LayerMask.GetMask("terrain");
            // The ray starts 2 m above the snapped point and reaches 4 m down, so only terrain
            // within 2 m of the ground height is found.
            if (!Physics.Raycast(point + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 4f, mask)) return false;
            int standing = LayerMask.GetMask("static_solid", "piece");
            bool clear = !Physics.CheckCapsule(point + Vector3.up * 0.5f, point + Vector3.up * 1.5f, 0.3f, standing, QueryTriggerInteraction.Ignore);
            if (!NpcFarmerPolicy.SafeGround(point.y, ZoneSystem.instance.m_waterLevel, ActivitySettings.MaximumWaterDepth, Vector3.Angle(ground.normal, Vector3.up), clear, true)) return false;
            return FarmHavePath(AI, point);
        }
        /// <summary>
        /// Priests never target Bonemass, whether the prefab name carries the clone suffix or not,
        /// and never target anything standing near an altar.
        /// </summary>
        bool PriestTargetSafe(Character target) {
            if (Profession != "PrimePriest") return true;
            string prefab = target.gameObject.name;
            return (!target.m_boss || (prefab != "Bonemass" && prefab != "Bonemass(Clone)")) && PriestAltarSafe(target.transform.position);
        }
        /// <summary>
        /// Uses a cached list of Bonemass location positions, rebuilt whenever the ZoneSystem
        /// instance changes; a point is safe only if NpcProfessionPolicy.AltarSafe accepts its
        /// horizontal offset from each of them.
        /// </summary>
        bool PriestAltarSafe(Vector3 point) {
            if (Profession != "PrimePriest" || !ZoneSystem.instance) return true;
            if (priestAltarWorld != ZoneSystem.instance) {
                priestAltarWorld = ZoneSystem.instance;
                priestAltars.Clear();
                foreach (var location in ZoneSystem.instance.m_locationInstances.Values) {
                    string prefab = location.m_location.m_prefabName;
                    // A location with an empty prefab name is matched by its plain name instead.
                    if (string.IsNullOrEmpty(prefab)) prefab = location.m_location.m_name;
                    if (prefab == "Bonemass") priestAltars.Add(location.m_position);
                }
            }
            foreach (Vector3 altar in priestAltars)
                if (!NpcProfessionPolicy.AltarSafe(point.x - altar.x, point.z - altar.z)) return false;
            return true;
        }
        /// <summary>
        /// Looks for water within ShoreSearchDistance in eight directions 45° apart, at half and
        /// full distance. With a distance of 6, points 3 m and 6 m out are tested. The first
        /// direction that passes becomes the unit facing used while fishing.
        /// </summary>
        bool FindCivilianShore(Vector3 standing, CivilianActivity settings, out Vector3 facing) {
            facing = Vector3.zero;
            if (!ZoneSystem.instance) return false;
            float waterLevel = ZoneSystem.instance.m_waterLevel;
            int blockers = LayerMask.GetMask("terrain", "static_solid", "piece");
            for (int bearing = 0; bearing < 8; bearing++) {
                float angle = bearing * Mathf.PI / 4f;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                for (int distanceStep = 1; distanceStep <= 2; distanceStep++) {
                    float distance = settings.ShoreSearchDistance * distanceStep / 2f;
                    Vector3 point = standing + direction * distance;
                    if (!Heightmap.FindHeightmap(point)) continue;
                    float ground = ZoneSystem.instance.GetGroundHeight(point);
                    Vector3 edge = new Vector3(point.x, waterLevel + 0.3f, point.z);
                    // The line of sight runs from about head height, 1.4 m, to a point 0.3 m above
                    // the water surface; terrain, static solids and built pieces all block it.
                    bool clear = !Physics.Linecast(standing + Vector3.up * 1.4f, edge, blockers, QueryTriggerInteraction.Ignore);
                    if (!NpcCivilianPolicy.ShoreWater(ground, waterLevel, distance, settings.ShoreSearchDistance, true, clear)) continue;
                    facing = direction; return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Forces a melee swing at a player once contact has been held. Any tick where the NPC is
        /// not ready resets the wait, so one full second of unbroken readiness is needed.
        /// </summary>
        internal void EnsurePlayerMelee(float dt) {
            if (!initialized || !View || !View.IsValid() || !View.IsOwner() || !InCombat || Human.IsDead() || !NpcProfessionPolicy.ContactWeapon(Profession, Look.Weapon)) { playerContactWait = 0f; return; }
            Character target = AI.GetTargetCreature();
            if (!target || !target.IsPlayer() || !Allowed(target)) { playerContactWait = 0f; return; }
            float reach = NpcMeleePolicy.ContactRange(Weapon.m_shared.m_attack.m_attackRange);
            Collider body = target.GetComponent<Collider>();
            // The gap is measured from the NPC's centre to the nearest point on the player's
            // collider; without a collider it falls back to the distance between the two roots.
            float gap = body ? Vector3.Distance(Human.GetCenterPoint(), body.ClosestPoint(Human.GetCenterPoint())) : Vector3.Distance(Human.transform.position, target.transform.position);
            Attack attack = CurrentAttack(Human);
            // NpcMeleePolicy.Ready also checks the attack cooldown, using the time since the
            // weapon's last attack and its AI attack interval.
            if (!NpcMeleePolicy.Ready(true, Human.InAttack() || (attack != null && !attack.IsDone()), AI.CanSeeTarget(target), gap, reach, Time.time - Weapon.m_lastAttackTime, Weapon.m_shared.m_aiAttackInterval)) { playerContactWait = 0f; return; }
            playerContactWait += dt; if (playerContactWait < 1f) return;
            playerContactWait = 0f;
            AI.StopMoving();
            // The NPC faces the player flat, ignoring height, and only if the offset is not near
            // zero, so normalising cannot produce NaN.
            Vector3 facing = target.GetCenterPoint() - Human.GetCenterPoint(); facing.y = 0f;
            if (facing.sqrMagnitude > .001f) Human.SetLookDir(facing.normalized);
            if (Human.StartAttack(target, false)) PrimeSwampNPCsPlugin.Log(Profession + ": native player melee started at contact distance " + gap.ToString("F2"));
        }
        /// <summary>
        /// Calls BaseAI.MoveTo(dt, goal, distance, run); its result is read here as arrival at the
        /// goal.
        /// </summary>
        static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
        /// <summary>
        /// Bound to BaseAI.Flee; it steers away from the given position for one step.
        /// </summary>
        static readonly Func<BaseAI, float, Vector3, bool> RunAway =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "Flee"));
        static readonly Action<MonsterAI, bool> SetAlert =
            AccessTools.MethodDelegate<Action<MonsterAI, bool>>(AccessTools.Method(typeof(MonsterAI), "SetAlerted", new[] { typeof(bool) }));
        /// <summary>
        /// Phase clock of the civilian routine; only owner-side code advances it.
        /// </summary>
        private readonly FarmerClock farmClock = new FarmerClock();
        /// <summary>
        /// Reused by ActivitySettings for farmers so config values can be refreshed without new
        /// allocations.
        /// </summary>
        private readonly CivilianActivity farmerSettings = new CivilianActivity { Mode = "Farming" };
        Vector3 farmDestination; float farmRetry, farmPoseTimer, farmPoseSafetyUntil; bool farmAgentChanged; Pathfinding.AgentType originalFarmAgent;
        /// <summary>
        /// Civilian shore state plus the priest altar cache; priestAltarWorld marks which
        /// ZoneSystem instance the cache was built for.
        /// </summary>
        Vector3 civilianWaterFacing; bool civilianShore; readonly List<Vector3> priestAltars = new List<Vector3>(); ZoneSystem priestAltarWorld;
        /// <summary>
        /// The next* values are network ticks. reactionRandom is its own random stream, so reaction
        /// rolls do not shift the appearance and routine stream.
        /// </summary>
        float playerContactWait; bool playerCombat; long nextCombatReaction, nextWitnessRequest; uint reactionRandom;
        static readonly Func<BaseAI, Vector3, bool> FarmHavePath = AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "HavePath"));
        static readonly Action<BaseAI> FarmStop = AccessTools.MethodDelegate<Action<BaseAI>>(AccessTools.Method(typeof(BaseAI), "StopMoving"));
        static readonly AccessTools.FieldRef<BaseAI, float> LastFarmPath = AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");
        static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        /// <summary>
        /// Must be set before Start; it is the key into the definition and dialogue tables and
        /// picks the profession branches throughout.
        /// </summary>
        public string Profession;
        /// <summary>
        /// The owner derives combat from holding a target while not fleeing. Other peers read the
        /// PrimeNPC_combat flag, which Equip writes when it switches to or from mode 2.
        /// </summary>
        internal bool InCombat {
            get {
                if (!View || !View.IsValid()) return false;
                if (!View.IsOwner()) return View.GetZDO().GetBool("PrimeNPC_combat", false);
                return !fleeing && AI && AI.GetTargetCreature();
            }
        }
        void Start() {
            View = GetComponent<ZNetView>(); Human = GetComponent<Humanoid>(); AI = GetComponent<MonsterAI>();
            visuals = GetComponent<VisEquipment>(); animationSync = GetComponent<ZSyncAnimation>(); animator = GetComponentInChildren<Animator>();
            // Without a definition for the profession or any of the core components, the component
            // disables itself and registers nothing.
            if (!PrimeSwampNPCsPlugin.Definitions.TryGetValue(Profession, out Definition) ||
                !View || !Human || !AI) { enabled = false; return; }
            View.Register<ZDOID>("PrimeNPC_Provoked", OnProvoked);
            View.Register<string>("PrimeNPC_Speech", OnSpeech);
            View.Register<string>("PrimeNPC_RequestSpeech", OnSpeechRequest);
            // The cancel-pose RPC is registered only for professions the civilian routine
            // supports, the same ones that broadcast it.
            if (NpcCivilianPolicy.Supported(Profession)) View.Register("PrimeNPC_CancelFarmPose", OnCancelFarmPose);
            Human.m_onDeath += NativeDeath;
            RegisterReactions();
            Instances.Add(this);
        }
        void Update() {
            // Runs once per 0.25 s; later steps assume this interval, such as the countdowns in
            // TryWork and the appearance audit.
            timer -= Time.deltaTime; if (timer > 0f || !View || !View.IsValid()) return; timer = .25f;
            if (!initialized && !Initialize()) return;
            bool owner = View.IsOwner();
            // A new owner whose inventory was never built runs a full Initialize before doing
            // anything else.
            if (owner && !inventoryBuilt) { initialized = false; if (!Initialize()) return; }
            if (owner && !wasOwner) {
                // On gaining ownership the look is applied again, the equipment mode is forced
                // stale, and both movement routines restart from scratch.
                ApplyAppearance(); equipmentMode = -1; ResetFarmerRoutine(); ResetSwimmerRoutine();
            }
            wasOwner = owner; if (!owner) return;
            if (Human.IsDead() || Human.GetHealth() <= 0f) return;
            Equip(InCombat);
            TryCombatReaction();
            // When combat or fleeing ends, PrimeNPC_recentDanger is set 900,000,000 ticks (90 s)
            // ahead; TrySpeech passes it to line selection.
            if (hadDanger && !InCombat && !fleeing)
                View.GetZDO().Set("PrimeNPC_recentDanger", Now + 900000000L);
            hadDanger = InCombat || fleeing;
            if (!InCombat) { TrySpeech(); TryWork(); }
            // Uses timer, which is back at 0.25 at this point, as the elapsed time.
            if (appearanceAudit >= 0f) { appearanceAudit -= timer; if (appearanceAudit < 0f) AuditAppearance(); }
        }
        bool Initialize() {
            // identity is the hash of the ZDO uid, so every peer derives the same value for the
            // same NPC.
            ZDO zdo = View.GetZDO(); identity = (uint)zdo.m_uid.GetHashCode();
            random = NpcProfessionPolicy.AppearanceSeed(Profession, identity);
            string saved = zdo.GetString("PrimeNPC_appearance", "");
            int currentLook = NpcCivilianPolicy.AppearanceVersion(Profession);
            // A new look is made when none is saved or the saved version is older than the
            // profession's current version. Only the owner may do this, so other peers return
            // false and retry on a later tick.
            if (string.IsNullOrEmpty(saved) || zdo.GetInt("PrimeNPC_lookVersion", 0) < currentLook) {
                if (!View.IsOwner()) return false;
                AppearanceRecord savedRecord = null;
                // A malformed saved record is ignored and handled as if none existed.
                try { if (!string.IsNullOrEmpty(saved)) savedRecord = Newtonsoft.Json.JsonConvert.DeserializeObject<AppearanceRecord>(saved); }
                catch (Newtonsoft.Json.JsonException) { }
                // Gender is kept from the old record if there is one, then from a PrimeNPC_gender
                // value, then from the definition.
                Look = MakeAppearance(savedRecord != null ? savedRecord.Gender : zdo.GetInt("PrimeNPC_gender", Definition.Gender));
                if (savedRecord != null) NpcClothingPolicy.Migrate(Definition, savedRecord, Look);
                // A saved protection value of zero or more is kept. Otherwise it is computed from
                // the saved protection items, then the saved armour list, then the new record's
                // protection items.
                Look.CombatArmor = savedRecord != null && savedRecord.CombatArmor >= 0f ? savedRecord.CombatArmor : NpcCosmetics.Protection(Definition.BaseArmor, (savedRecord != null ? savedRecord.ProtectionItems ?? savedRecord.Armor : null) ?? Look.ProtectionItems, SourceArmor);
                zdo.Set("PrimeNPC_appearance", Newtonsoft.Json.JsonConvert.SerializeObject(Look));
                zdo.Set("PrimeNPC_lookVersion", currentLook);
            }
            else Look = Newtonsoft.Json.JsonConvert.DeserializeObject<AppearanceRecord>(saved);
            // Gender 1 records of supported civilians lose any beard; only the owner writes the
            // change back to the ZDO.
            if (NpcCivilianPolicy.Supported(Profession) && Look != null && Look.Gender == 1 && !string.IsNullOrEmpty(Look.Beard)) {
                Look.Beard = "";
                if (View.IsOwner()) zdo.Set("PrimeNPC_appearance", Newtonsoft.Json.JsonConvert.SerializeObject(Look));
            }
            // An outfit the definition cannot accept, or a negative protection value, disables the
            // NPC for good instead of letting it run half set up.
            if (!NpcOutfitPolicy.RecordCompatible(Definition, Look) || Look.CombatArmor < 0f) {
                PrimeSwampNPCsPlugin.Warn(Profession + ": invalid saved outfit/protection; cannot initialize.");
                enabled = false; return false;
            }
            // Non-owners stop here with only the look loaded; inventory, drops and health are
            // built on the owner alone.
            if (!View.IsOwner()) { initialized = true; return true; }
            // The inventory is rebuilt from scratch on each owner setup, so items from an earlier
            // owner never linger.
            Inventory inventory = Human.GetInventory(); Human.UnequipAllItems(); inventory.RemoveAll();
            HiddenRight(Human) = HiddenLeft(Human) = null;
            ApplyModel();
            // Clothing pieces are added as cosmetic copies with their benefits stripped, then
            // equipped.
            foreach (string id in Look.Armor) {
                var equipped = AddItem(id, true);
                if (equipped != null && View.IsOwner()) Human.EquipItem(equipped, false);
            }
            Weapon = AddItem(Look.Weapon);
            shield = AddItem(Look.Shield);
            peace = AddItem(Look.Peace);
            if (Definition.TorchEligible) torch = AddItem("Torch");
            // A huntsman bow also gets iron arrows equipped.
            if (Look.Weapon == "BowHuntsman") { Arrow = AddItem("ArrowIron"); if (Arrow != null && View.IsOwner()) Human.EquipItem(Arrow, false); }
            List<CharacterDrop.Drop> drops = new List<CharacterDrop.Drop>();
            LootRule[] ownedDrops = Definition.Drops ?? Array.Empty<LootRule>();
            // Farmers get exactly one drop rule chosen at random; every other profession keeps all
            // of its rules.
            int selectedDrop = Profession == "PrimeFarmer" ? NpcPolicy.Pick(ref random, ownedDrops.Length) : -1;
            for (int i = 0; i < ownedDrops.Length; i++) {
                if (selectedDrop >= 0 && i != selectedDrop) continue;
                LootRule rule = ownedDrops[i];
                var prefab = NpcFactory.Find(rule.Prefab);
                if (prefab) drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = rule.Min, m_amountMax = rule.Max, m_chance = rule.Chance, m_levelMultiplier = false, m_onePerPlayer = false });
                else PrimeSwampNPCsPlugin.Warn(Profession + ": missing drop " + rule.Prefab);
            }
            // Replaces the character's drop list with the rules resolved above; rules whose prefab
            // is missing are left out.
            GetComponent<CharacterDrop>().m_drops = drops;
            if (View.IsOwner()) {
                // Max health is set once per NPC, shown by the healthV2 flag; for example Health
                // 200 at level 2 gives 400. Current health is filled only for a brand-new NPC with
                // no saved look.
                if (!zdo.GetBool("PrimeNPC_healthV2", false)) {
                    Human.SetMaxHealth(Definition.Health * Human.GetLevel());
                    if (string.IsNullOrEmpty(saved)) Human.SetHealth(Human.GetMaxHealth());
                    zdo.Set("PrimeNPC_healthV2", true);
                }
                // Home is fixed where the NPC stands on its first owner setup and then becomes the
                // AI's patrol point.
                if (!zdo.GetBool("PrimeNPC_homeSet", false)) { zdo.Set("PrimeNPC_home", transform.position); zdo.Set("PrimeNPC_homeSet", true); }
                SetPatrol(AI, zdo.GetVec3("PrimeNPC_home", transform.position));
                ApplyAppearance();
                if (zdo.GetLong("PrimeNPC_nextSpeech", 0L) <= Now) ScheduleSpeech(zdo);
            }
            if (peace != null || NpcCivilianPolicy.Additional(Profession) || Profession == "PrimeWarrior") {
                if (animator) {
                    canWork = false;
                    // Additional civilians and warriors take their trigger from the activity mode
                    // and peace item; others use the peace item's attack animation. canWork
                    // becomes true only if the animator has a trigger parameter with that name.
                    workTrigger = NpcCivilianPolicy.Additional(Profession) || Profession == "PrimeWarrior"
                        ? NpcCivilianPolicy.WorkTrigger(Definition.Activity.Mode, Look.Peace) : peace.m_shared.m_attack.m_attackAnimation;
                    foreach (AnimatorControllerParameter p in animator.parameters)
                        if (p.type == AnimatorControllerParameterType.Trigger && p.name == workTrigger) canWork = true;
                }
            }
            // The first idle work animation comes 10–25 s after setup; an audit is scheduled to
            // check the freshly equipped meshes.
            workTimer = 10f + (float)NpcPolicy.Unit(ref random) * 15f; inventoryBuilt = true; initialized = true; appearanceAudit = .5f; return true;
        }
        AppearanceRecord MakeAppearance(int requestedGender) {
            return NpcPolicy.CreateAppearance(Definition, PrimeSwampNPCsPlugin.Appearance, requestedGender,
                ref random, PrimeSwampNPCsPlugin.CultivatorChance.Value, PrimeSwampNPCsPlugin.FarmerFemaleChance.Value);
        }
        /// <summary>
        /// Returns the prefab item's armour value, or 0 when the prefab or its ItemDrop is missing.
        /// </summary>
        static float SourceArmor(string id) {
            GameObject prefab = NpcFactory.Find(id); return prefab && prefab.GetComponent<ItemDrop>() ? prefab.GetComponent<ItemDrop>().m_itemData.GetArmor() : 0f;
        }
        /// <summary>
        /// Storing the model index in the ZDO lets other peers' equipment display pick the same
        /// body; RefreshBody rebuilds the base model at once.
        /// </summary>
        void ApplyModel() {
            View.GetZDO().Set(ModelIndexKey, Look.Gender); visuals.SetModel(Look.Gender); RefreshBody(visuals);
        }
        /// <summary>
        /// Copies the body model and colours onto a ragdoll's equipment display, but only on the
        /// peer that owns the ragdoll's view.
        /// </summary>
        internal void PrepareRagdoll(VisEquipment target) {
            if (Look == null || !target) return;
            ZNetView targetView = target.GetComponent<ZNetView>();
            if (!targetView || !targetView.IsValid() || !targetView.IsOwner()) return;
            targetView.GetZDO().Set(ModelIndexKey, Look.Gender);
            target.SetModel(Look.Gender); RefreshBody(target);
            AppearanceFile catalogue = PrimeSwampNPCsPlugin.Appearance;
            // Colour indices are clamped to the last catalogue entry; with five skin tones, index
            // 9 uses entry 4.
            Rgb skin = catalogue.Skin[Math.Min(Look.Skin, catalogue.Skin.Length - 1)], hair = catalogue.Hair[Math.Min(Look.HairColor, catalogue.Hair.Length - 1)];
            target.SetSkinColor(new Vector3(skin.R, skin.G, skin.B));
            target.SetHairColor(new Vector3(hair.R, hair.G, hair.B));
        }
        void ApplyAppearance() {
            AppearanceFile catalogue = PrimeSwampNPCsPlugin.Appearance;
            Rgb skin = catalogue.Skin[Math.Min(Look.Skin, catalogue.Skin.Length - 1)];
            Rgb hair = catalogue.Hair[Math.Min(Look.HairColor, catalogue.Hair.Length - 1)];
            ApplyModel();
            visuals.SetSkinColor(new Vector3(skin.R, skin.G, skin.B));
            visuals.SetHairColor(new Vector3(hair.R, hair.G, hair.B));
            Human.SetHair(Look.Hair);
            Human.SetBeard(Look.Beard);
            // Chest, leg and helmet items are equipped again so the body shows them after the
            // model change.
            foreach (ItemDrop.ItemData item in Human.GetInventory().GetAllItems())
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs ||
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet) Human.EquipItem(item, false);
        }
        /// <summary>
        /// Adds one item made for this NPC and returns it, or null when the id is empty, the prefab
        /// is missing or the inventory refuses it.
        /// </summary>
        ItemDrop.ItemData AddItem(string id, bool cosmetic = false) {
            if (string.IsNullOrEmpty(id)) return null;
            GameObject prefab = NpcFactory.Find(id);
            if (!prefab || !prefab.GetComponent<ItemDrop>()) { PrimeSwampNPCsPlugin.Warn(Profession + ": missing equipment " + id); return null; }
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            // m_shared is replaced by NpcFactory.CopyShared's result before the AI fields below
            // are rewritten.
            item.m_shared = NpcFactory.CopyShared(item.m_shared); item.m_dropPrefab = prefab;
            if (cosmetic) NpcCosmetics.StripBenefits(item.m_shared);
            item.m_shared.m_useDurability = false; item.m_shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            item.m_shared.m_aiAttackInterval = 2f;
            // The huntsman bow gets a 2–25 m attack band; every other item attacks from 0–2 m.
            item.m_shared.m_aiAttackRange = id == "BowHuntsman" ? 25 : 2;
            item.m_shared.m_aiAttackRangeMin = id == "BowHuntsman" ? 2 : 0;
            item.m_shared.m_aiAttackMaxAngle = 45f; item.m_shared.m_aiWhenWalking = item.m_shared.m_aiWhenSwiming = true;
            if (!Human.GetInventory().AddItem(item)) return null; return item;
        }
        /// <summary>
        /// Applies the hand-equipment mode from NpcBehaviorPolicy.Equipment and does nothing while
        /// that mode is unchanged. Warriors never swap gear mid-attack.
        /// </summary>
        internal void Equip(bool combat) {
            if (!initialized || !View.IsOwner()) return;
            bool shouldLightTorch = NpcPolicy.Torch(identity,
                Profession == "PrimeWarrior" ? PrimeSwampNPCsPlugin.WarriorTorchChance.Value : PrimeSwampNPCsPlugin.TorchChance.Value,
                EnvMan.IsNight(), combat, Definition.TorchEligible);
            int desired = NpcBehaviorPolicy.Equipment(combat, fleeing, shouldLightTorch && torch != null);
            if (desired == equipmentMode) return;
            if (Profession == "PrimeWarrior" && Human.InAttack()) return;
            equipmentMode = desired;
            appearanceAudit = .5f;
            // Publishes the combat flag that non-owners read through InCombat.
            View.GetZDO().Set("PrimeNPC_combat", desired == 2);
            if (Human.RightItem != null) Human.UnequipItem(Human.RightItem, false);
            if (Human.LeftItem != null) Human.UnequipItem(Human.LeftItem, false);
            // A warrior in torch mode carries a one-handed weapon together with the torch, if it
            // has one.
            if (Profession == "PrimeWarrior" && desired == 1) {
                if (Weapon != null && NpcFinalPolicy.OneHanded(Look.Weapon)) Human.EquipItem(Weapon, false);
                Human.EquipItem(torch, false); return;
            }
            // Mode 1 equips the torch, mode 0 the peace item or else the weapon, and any other
            // mode the weapon.
            ItemDrop.ItemData requested = desired == 1 ? torch : desired == 0 && peace != null ? peace : Weapon;
            if (requested != null) Human.EquipItem(requested, false);
            // A shield goes on only next to a one-handed weapon, in combat or, for warriors, in
            // peace mode.
            if ((desired == 2 || Profession == "PrimeWarrior" && desired == 0) && shield != null && Weapon != null && Weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon) Human.EquipItem(shield, false);
        }
        /// <summary>
        /// Provokes every NPC within 20 m (400 squared) of the point that belongs to the same
        /// settlement key, if the attacker is a player or hostile to it. A null key turns off the
        /// settlement filter.
        /// </summary>
        internal static void AlertNearby(Vector3 point, Character attacker, string homeKey) {
            foreach (NpcRuntime resident in Instances) {
                if (!resident || !resident.View || !resident.View.IsValid() || (resident.transform.position - point).sqrMagnitude > 400f || (homeKey != null && resident.View.GetZDO().GetString("PrimeNPC_settlement", "") != homeKey)) continue;
                if (attacker.IsPlayer() || BaseAI.IsEnemy(resident.Human, attacker)) {
                    // The owner handles the provocation directly; otherwise the ZDOID goes by RPC
                    // to the view's owner.
                    if (resident.View.IsOwner()) resident.OnProvoked(0L, attacker.GetZDOID());
                    else resident.View.InvokeRPC("PrimeNPC_Provoked", attacker.GetZDOID());
                }
            }
        }
        /// <summary>
        /// Ignores other NPCs of this kind, dead attackers and anyone outside the defence circle
        /// around Home.
        /// </summary>
        void OnProvoked(long sender, ZDOID attackerId) {
            if (!View.IsOwner() || !ZNetScene.instance) return;
            GameObject actorObject = ZNetScene.instance.FindInstance(attackerId);
            Character attacker = actorObject ? actorObject.GetComponent<Character>() : null;
            if (!attacker || !PriestTargetSafe(attacker) || attacker.GetComponent<NpcRuntime>() || !initialized || attacker.IsDead() || Vector3.Distance(attacker.transform.position, Home) > Definition.DefenseRadius) return;
            // A player only sets the AI's aggravation flag; no threat record or direct target is
            // made.
            if (attacker.IsPlayer()) { AI.SetAggravated(true, BaseAI.AggravatedReason.Damage); return; }
            // The anger time in seconds is turned into network ticks; for example 30 s is
            // 300,000,000 ticks.
            long until = Now + (long)(PrimeSwampNPCsPlugin.AngerSeconds.Value * 10000000f);
            ZDO zdo = View.GetZDO(); zdo.Set("PrimeNPC_threat", attackerId); zdo.Set("PrimeNPC_threatUntil", until);
            danger = attacker;
            InterruptFarmerRoutine();
            SetAlert(AI, true);
            // Fleeing is judged as if danger were present, so a badly hurt NPC runs instead of
            // fighting back.
            fleeing = NpcBehaviorPolicy.Flee(Profession, Human.GetHealthPercentage(), Definition.RetreatHealthFraction, true);
            if (!fleeing && (attacker.IsPlayer() || BaseAI.IsEnemy(Human, attacker))) { SetTarget(AI, attacker); Equip(true); }
        }
        /// <summary>
        /// The next speech time is booked before the chance roll, so a failed roll still waits a
        /// full interval.
        /// </summary>
        void TrySpeech() {
            ZDO zdo = View.GetZDO(); long now = Now;
            if (zdo.GetLong("PrimeNPC_nextSpeech", 0L) > now) return;
            ScheduleSpeech(zdo);
            // The roll also fails during combat or flight, and nothing is said unless a player is
            // within dialogue distance.
            if (!NpcBehaviorPolicy.Speech((float)NpcPolicy.Unit(ref random),
                    PrimeSwampNPCsPlugin.SpeechChance.Value, InCombat || fleeing, false) ||
                !Player.IsPlayerInRange(transform.position, PrimeSwampNPCsPlugin.DialogueDistance.Value)) return;
            DialogueLine[] pool = PrimeSwampNPCsPlugin.Dialogue[Profession].Lines;
            bool defeated = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey("defeated_bonemass");
            // NpcPolicy.ChooseSpeech receives the last line, whether Bonemass is defeated and
            // whether danger was recent.
            string line = NpcPolicy.ChooseSpeech(pool, zdo.GetString("PrimeNPC_lastLine", ""), defeated, zdo.GetLong("PrimeNPC_recentDanger", 0L) > now, ref random);
            if (string.IsNullOrEmpty(line)) return;
            zdo.Set("PrimeNPC_lastLine", line);
            // The chosen line is only requested; the server decides whether it is actually spoken.
            View.InvokeRPC(ServerPeer, "PrimeNPC_RequestSpeech", line);
        }
        void OnSpeech(long sender, string text) {
            // Shows the line only when it came from the server, no other NPC text is on screen and
            // the local player is within 12 m (144 squared).
            if (!View || !View.IsValid() || ZRoutedRpc.instance == null || sender != ServerPeer || !Chat.instance || !Player.m_localPlayer || InCombat || fleeing ||
                Chat.instance.CurrentNpcTexts() > 0 ||
                (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude > 144f) return;
            Chat.instance.SetNpcText(gameObject, new Vector3(0f, 2.1f, 0f), 12f, 5f, Definition.DisplayName, text, false);
        }
        /// <summary>
        /// Idle work animation for professions outside the civilian routine; the countdown drops
        /// 0.25 per Update tick.
        /// </summary>
        void TryWork() {
            if (NpcCivilianPolicy.Supported(Profession) || !Definition.Work || !canWork || !animationSync || peace == null || Human.InAttack()) return;
            // The animation waits until the NPC has almost stopped, with squared speed at most 0.2
            // (about 0.45 m/s).
            workTimer -= .25f; if (workTimer > 0f || Human.GetVelocity().sqrMagnitude > .2f) return;
            // Later work animations repeat every 20–45 s.
            workTimer = 20f + (float)NpcPolicy.Unit(ref random) * 25f; animationSync.SetTrigger(workTrigger);
        }
        void OnDestroy() {
            Instances.Remove(this);
            if (Human) Human.m_onDeath -= NativeDeath;
        }
        static long ServerPeer { get { return GetServer(ZRoutedRpc.instance); } }
        static readonly Func<ZRoutedRpc, long> GetServer = AccessTools.MethodDelegate<Func<ZRoutedRpc, long>>(AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));
        /// <summary>
        /// The interval minimum is at least 1 s and the maximum at least the minimum; with 30–90 s
        /// and a roll of 0.5 the next line is 60 s, or 600,000,000 ticks, ahead.
        /// </summary>
        void ScheduleSpeech(ZDO zdo) {
            float minimum = Mathf.Max(1f, PrimeSwampNPCsPlugin.SpeechMin.Value), maximum = Mathf.Max(minimum, PrimeSwampNPCsPlugin.SpeechMax.Value);
            zdo.Set("PrimeNPC_nextSpeech", Now + (long)((minimum + NpcPolicy.Unit(ref random) * (maximum - minimum)) * 10000000.0));
        }
        /// <summary>
        /// Server side of speech: the sender must own the NPC, and the text must exactly match a
        /// line in the profession's pool, so a client cannot broadcast arbitrary text.
        /// </summary>
        void OnSpeechRequest(long sender, string text) {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !View || !View.IsValid() || sender != View.GetZDO().GetOwner() || Human.IsDead() || InCombat || fleeing ||
                !Player.IsPlayerInRange(transform.position, PrimeSwampNPCsPlugin.DialogueDistance.Value)) return;
            DialoguePool owned;
            if (!PrimeSwampNPCsPlugin.Dialogue.TryGetValue(Profession, out owned) || Array.Exists(owned.Lines, line => line.Text == text) == false) return;
            // The shared gate is emptied when a new ZNet instance appears, so bookings from an
            // earlier session do not carry over.
            if (speechWorld != ZNet.instance) { SpeechGate.Clear(); speechWorld = ZNet.instance; }
            double now = Now / 10000000.0;
            // The spacing passed to the gate is at least 6 whatever the configured value.
            if (!SpeechGate.TryReserve(transform.position.x, transform.position.z, now, Math.Max(6f, PrimeSwampNPCsPlugin.SpeechSpacing.Value), 12.0)) return;
            View.InvokeRPC(ZNetView.Everybody, "PrimeNPC_Speech", text);
            PrimeSwampNPCsPlugin.SpeechEffects?.Create(transform.position, transform.rotation);
        }
        /// <summary>
        /// One gate for all NPCs on this peer; speech and reactions book slots in it.
        /// </summary>
        static readonly NpcSpeechGate SpeechGate = new NpcSpeechGate();
        static ZNet speechWorld;
        /// <summary>
        /// Swimmer routine state; bathDanger records whether the current routine was started in
        /// urgent mode.
        /// </summary>
        private Vector3 bathDestination; private float bathRetry; private bool bathDanger;
        private readonly FarmerClock bathClock = new FarmerClock();
        internal bool OwnsSwimmerMovement {
            get { return Profession == "PrimeSwimmer" && initialized && View && View.IsValid() && View.IsOwner() && !Human.IsDead(); }
        }
        /// <summary>
        /// Two Advance calls bring the clock back to a fresh start; threatScan is zeroed so the
        /// next targeting pass scans at once.
        /// </summary>
        void ResetSwimmerRoutine() {
            if (Profession != "PrimeSwimmer") return;
            bathClock.Advance(0f, true, false, 0f, 0f, false); bathClock.Advance(0f, false, false, 0f, 0f, false);
            bathRetry = 0f; bathDanger = false; threatScan = 0f;
        }
        /// <summary>
        /// Swimmer movement step: the NPC returns when outside the bath area, holds position in
        /// combat, and otherwise wanders, or flees within the area when a live danger remains.
        /// </summary>
        internal void UpdateSwimmerActivity(float dt) {
            if (!OwnsSwimmerMovement) return;
            CivilianActivity settings = Definition.Activity;
            if (!settings.Enabled) { FarmStop(AI); return; }
            // The swimmer uses the plain humanoid agent, and the path search time is reset
            // whenever the agent type has to change.
            if (AI.m_pathAgentType != Pathfinding.AgentType.Humanoid) { AI.m_pathAgentType = Pathfinding.AgentType.Humanoid; LastFarmPath(AI) = -1000f; }
            float radius = NpcFarmerPolicy.Radius(settings.Radius, Definition.DefenseRadius);
            bool urgent = fleeing && danger && !danger.IsDead();
            // Switching between calm and urgent restarts the routine so the destination fits the
            // new mode.
            if (urgent != bathDanger) { ResetSwimmerRoutine(); bathDanger = urgent; }
            Vector3 outside = transform.position - Home; outside.y = 0f;
            if (!NpcFinalPolicy.BathInside(outside.x, outside.z, radius)) {
                Vector3 home = Home;
                // The NPC returns home only when Home itself passes the bath-floor checks;
                // otherwise it stops.
                if (BathDestinationSafe(ref home)) MoveTo(AI, dt, home, .5f, urgent);
                else FarmStop(AI);
                return;
            }
            // In combat the clock is held, and the NPC stops if its target stands outside the bath
            // area around Home, so it does not chase out.
            if (InCombat) { bathClock.Advance(0f, true, false, 0f, 0f, false); Character hostile = AI.GetTargetCreature(); if (hostile) { Vector3 away = hostile.transform.position - Home; if (!NpcFinalPolicy.BathInside(away.x, away.z, radius)) FarmStop(AI); } return; }
            bool reached = bathClock.Phase == FarmerPhase.Walking && MoveTo(AI, dt, bathDestination, .5f, urgent);
            if (bathClock.Phase != FarmerPhase.Walking) FarmStop(AI);
            float rest = reached ? FarmDuration(settings.IdleMinimumSeconds, settings.IdleMaximumSeconds) : 0f;
            bathClock.Advance(dt, false, reached, rest, 0f, false);
            if (bathClock.Phase != FarmerPhase.Seeking) return;
            bathRetry -= dt; if (bathRetry > 0f) return;
            // Urgent searches retry every second, calm ones every 3 s.
            bathRetry = urgent ? 1 : 3;
            // When urgent, the margin starts at the current distance to the danger. Each later
            // candidate must satisfy NpcFinalPolicy.Safer against the best margin so far, and all
            // four tries run. Calm searches take the first valid point.
            bool found = false; Vector3 target = default(Vector3); float bestMargin = urgent ? Vector3.Distance(transform.position, danger.transform.position) : 0f;
            for (int attempt = 0; attempt < 4; attempt++) {
                float x, z; NpcFarmerPolicy.Destination(ref random, radius, out x, out z);
                Vector3 point = Home + new Vector3(x, 0f, z);
                if (Vector3.Distance(point, transform.position) < settings.MinimumTravelDistance || !BathDestinationSafe(ref point)) continue;
                if (urgent) {
                    float margin = Vector3.Distance(point, danger.transform.position);
                    if (!NpcFinalPolicy.Safer(margin, bestMargin)) continue;
                    bestMargin = margin;
                }
                target = point; found = true; if (!urgent) break;
            }
            if (found) { bathDestination = target; bathClock.BeginWalk(settings.WalkTimeoutSeconds); }
            else FarmStop(AI);
        }
        /// <summary>
        /// Valid only inside the bath area, on an acceptable floor. Four evenly spaced samples on
        /// the straight line from the NPC must each have a floor and rise or fall by at most 0.7
        /// from the previous sample. For a point 8 m away the samples are at 2, 4, 6 and 8 m.
        /// </summary>
        bool BathDestinationSafe(ref Vector3 point) {
            if (!ZoneSystem.instance) return false;
            Vector3 offset = point - Home; offset.y = 0f;
            float radius = NpcFarmerPolicy.Radius(Definition.Activity.Radius, Definition.DefenseRadius);
            if (!NpcFinalPolicy.BathInside(offset.x, offset.z, radius) || !BathFloor(ref point)) return false;
            Vector3 previous = transform.position;
            for (int step = 1; step <= 4; step++) {
                Vector3 sample = Vector3.Lerp(transform.position, point, step / 4f);
                if (!BathFloor(ref sample) || Mathf.Abs(sample.y - previous.y) > .7f) return false;
                previous = sample;
            }
            return FarmHavePath(AI, point);
        }
        bool BathFloor(ref Vector3 point) {
            if (!Heightmap.FindHeightmap(point)) return false;
            int solid = LayerMask.GetMask("terrain", "static_solid", "piece");
            // The ray starts 3 m above Home's height and reaches 8 m down, so floors between
            // Home.y + 3 and Home.y − 5 are found.
            if (!Physics.Raycast(new Vector3(point.x, Home.y + 3f, point.z), Vector3.down, out RaycastHit ground, 8f, solid, QueryTriggerInteraction.Ignore)) return false;
            float depth = ZoneSystem.instance.m_waterLevel - ground.point.y;
            // The point is raised to 0.1 above the floor, or to just above swimming depth below
            // the surface if that is higher.
            point.y = Mathf.Max(ground.point.y + .1f, ZoneSystem.instance.m_waterLevel - Human.m_swimDepth + .05f);
            int blockers = LayerMask.GetMask("static_solid", "piece");
            // Needs a free 0.3 m capsule from 0.4 to 1.4 m above the point.
            bool airway = !Physics.CheckCapsule(point + Vector3.up * .4f, point + Vector3.up * 1.4f, .3f, blockers, QueryTriggerInteraction.Ignore);
            return NpcFinalPolicy.BathGround(depth, Definition.Activity.MaximumWaterDepth, Vector3.Angle(ground.normal, Vector3.up), airway, ground.point.y - Home.y);
        }
        void RegisterReactions() {
            View.Register<ZDOID, ZDOID>("PrimeNPC_WitnessDamage", OnWitnessDamage);
            View.Register<int, ZDOID, Vector3>("PrimeNPC_RequestReaction", OnReactionRequest);
            View.Register<int, string>("PrimeNPC_Reaction", OnReaction);
        }
        /// <summary>
        /// Resolves a ZDOID to a loaded Character, or null when it is not loaded.
        /// </summary>
        static Character ReactionActor(ZDOID id) { GameObject o = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null; return o ? o.GetComponent<Character>() : null; }
        /// <summary>
        /// Owner side of witnessing damage to property. The sender must own the damaged piece's
        /// ZDO, the piece must be within 20 m, and the player must be visible. Requests are spaced
        /// at least 2 s (20,000,000 ticks) apart.
        /// </summary>
        void OnWitnessDamage(long sender, ZDOID playerId, ZDOID pieceId) {
            if (!View || !View.IsValid() || !View.IsOwner() || !initialized || Human.IsDead() || InCombat || fleeing || Now < nextWitnessRequest) return;
            ZDO piece = ZDOMan.instance?.GetZDO(pieceId); Character player = ReactionActor(playerId);
            if (piece == null || piece.GetOwner() != sender || !player || !player.IsPlayer() || player.IsDead() || !SettlementWitness.Property(piece.GetPosition()) || (piece.GetPosition() - transform.position).sqrMagnitude > 400f || !AI.CanSeeTarget(player)) return;
            nextWitnessRequest = Now + 20000000L; View.InvokeRPC(ServerPeer, "PrimeNPC_RequestReaction", 1, pieceId, piece.GetPosition());
        }
        /// <summary>
        /// A combat line is requested as soon as combat with a player begins. Afterwards a check
        /// comes every 18–30 s, and each check requests a line with a 45% chance.
        /// </summary>
        void TryCombatReaction() {
            Character target = AI.GetTargetCreature();
            bool attackerNow = NpcReactionPolicy.Combat(target && target.IsPlayer(), AI.IsAggravated(), InCombat, fleeing);
            if (!attackerNow) { playerCombat = false; return; }
            bool started = !playerCombat; playerCombat = true;
            if (!started && Now < nextCombatReaction) return;
            // The reaction stream is seeded lazily from identity with a fixed mask so it differs
            // from the main stream.
            if (reactionRandom == 0u) reactionRandom = identity ^ 0xB5297A4Du;
            nextCombatReaction = Now + (long)((18.0 + NpcPolicy.Unit(ref reactionRandom) * 12.0) * 10000000.0);
            if (started || NpcPolicy.Unit(ref reactionRandom) < .45) View.InvokeRPC(ServerPeer, "PrimeNPC_RequestReaction", 2, target.GetZDOID(), Vector3.zero);
        }
        /// <summary>
        /// Server side of reactions: kind 1 is a witnessed property hit, kind 2 is combat with a
        /// player. Both need the sender to own the NPC and to pass the ZDO cooldown and the shared
        /// gate.
        /// </summary>
        void OnReactionRequest(long sender, int kind, ZDOID context, Vector3 point) {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !View || !View.IsValid() || sender != View.GetZDO().GetOwner() || Human.IsDead() || (kind != 1 && kind != 2)) return;
            ZDO zdo = View.GetZDO(); long now = Now; if (!NpcReactionPolicy.Cooldown(now, zdo.GetLong("PrimeNPC_nextReaction", 0L))) return;
            if (kind == 1) {
                // Witness requests are rejected during combat, for a NaN point, more than 20 m
                // away or off settlement property.
                if (InCombat || float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z) ||
                    (point - transform.position).sqrMagnitude > 400f || !SettlementWitness.Property(point)) return;
            } else {
                Character attacker = ReactionActor(context);
                // Combat reactions need a live player attacker, the synced aggravation flag and
                // combat.
                if (!attacker || !attacker.IsPlayer() || attacker.IsDead() || !zdo.GetBool(AggravatedKey, false) || !InCombat) return;
            }
            if (speechWorld != ZNet.instance) { SpeechGate.Clear(); speechWorld = ZNet.instance; }
            if (!SpeechGate.TryReserve(transform.position.x, transform.position.z, now / 10000000.0, 8.0, 20.0)) return;
            // Variation mixes the uid hash with whole seconds, so requests in the same second pick
            // alike.
            uint variation = (uint)zdo.m_uid.GetHashCode() ^ (uint)(now / 10000000L); string text = NpcReactionPolicy.Choose(Profession, kind, zdo.GetString("PrimeNPC_lastReaction", ""), ref variation);
            // The reaction cooldown is set 200,000,000 ticks (20 s) ahead, and the last line is
            // kept so it is not repeated next time.
            zdo.Set("PrimeNPC_lastReaction", text); zdo.Set("PrimeNPC_nextReaction", now + 200000000L);
            View.InvokeRPC(ZNetView.Everybody, "PrimeNPC_Reaction", kind, text);
        }
        void OnReaction(long sender, int kind, string text) {
            // Clients show reactions from the server only, within 20 m (400 squared), for the two
            // known kinds.
            if (!View || !View.IsValid() || sender != ServerPeer || !Chat.instance || !Player.m_localPlayer || (kind != 1 && kind != 2) || Human.IsDead() || (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude > 400f) return;
            Chat.instance.SetNpcText(gameObject, new Vector3(0f, 2.1f, 0f), 20f, 5f, Definition.DisplayName, text, false);
        }
        internal bool Angry { get { return AI && AI.IsAggravated(); } }
        /// <summary>
        /// Network time in ticks, 10,000,000 per second; it is 0 when no ZNet exists, so tick
        /// deadlines compare against 0 then.
        /// </summary>
        internal static long Now { get { return ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L; } }
    }
}
