// Stand-in for the game's creature AI (BaseAI, MonsterAI, AnimalAI), path checks and the enemy HUD.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage }
    public bool m_aggravatable;
    public bool m_avoidWater = true;
    public bool m_avoidLand;
    public float m_viewRange = 30f, m_viewAngle = 90f, m_hearRange = 15f;
    public float m_randomMoveRange = 4f, m_randomMoveInterval = 5f;
    public float m_idleSoundChance = 0.5f;
    public EffectList m_idleSound = new EffectList();
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_lastFindPathTime = -1000f;
    public Character m_character;
    public ZNetView m_nview;
    public Vector3 m_spawnPoint, m_patrolPoint, m_randomMoveTarget, m_lastPathTarget;
    public bool m_patrol, m_alerted, m_moving, m_pathOk = true, m_haveRandomTarget;
    public float m_randomMoveTimer, m_idleSoundTimer;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>(); m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
    }
    public virtual void Start()
    {
        if (m_nview && m_nview.IsValid())
        {
            ZDO z = m_nview.GetZDO();
            m_spawnPoint = z.GetVec3("spawnpoint", transform.position);
            if (m_nview.IsOwner()) z.Set("spawnpoint", m_spawnPoint);
            if (z.GetBool("patrol", false)) { m_patrol = true; m_patrolPoint = z.GetVec3("patrolPoint", m_spawnPoint); }
        }
    }
    public void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_character || m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }
    public virtual bool UpdateAI(float dt) => true;
    public virtual Character GetTargetCreature() => null;
    // Relations by faction: tamed creatures side with players; the Dverger are neutral to players (until aggravated) and to tamed animals.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        int sa = Side(a), sb = Side(b);
        if (sa == sb) return false;
        if (sa == 2 && sb == 0) return b.IsPlayer() && a.GetBaseAI() && a.GetBaseAI().IsAggravated();
        if (sb == 2 && sa == 0) return a.IsPlayer() && b.GetBaseAI() && b.GetBaseAI().IsAggravated();
        if ((sa == 1 && sb == 3) || (sa == 3 && sb == 1)) return false;
        return true;
    }
    // 0 players and their tamed animals, 1 wild animals, 2 Dverger, 3 monsters.
    public static int Side(Character c)
    {
        if (c.IsPlayer() || c.IsTamed()) return 0;
        switch (c.GetFaction())
        {
            case Character.Faction.Players: return 0;
            case Character.Faction.AnimalsVeg: return 1;
            case Character.Faction.Dverger: return 2;
            default: return 3;
        }
    }
    public bool IsAggravated() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("aggravated", false);
    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        if (!m_aggravatable || !m_nview || !m_nview.IsValid() || IsAggravated() == aggro) return;
        m_nview.GetZDO().Set("aggravated", aggro);
        Console.WriteLine((aggro ? "AGGRAVATED " : "CALMED ") + (m_character ? m_character.DisplayName() : name) + " (" + reason + ")");
    }
    public virtual void OnDamaged(Character attacker)
    {
        if (attacker.IsPlayer() && m_aggravatable) SetAggravated(true, AggravatedReason.Damage);
        m_alerted = true;
    }
    // Sight: in line of sight within view range; beyond hearing range only inside the view cone (unless alerted).
    public bool CanSeeTarget(Character target)
    {
        if (!target || !m_character) return false;
        Vector3 eye = m_character.GetCenterPoint() + Vector3.up * 0.5f, to = target.GetCenterPoint() - eye;
        if (to.magnitude > m_viewRange) return false;
        Vector3 flat = to; flat.y = 0f;
        if (!m_alerted && flat.magnitude > m_hearRange && Vector3.Angle(transform.forward, flat) > m_viewAngle * 0.5f) return false;
        return !Physics.Linecast(eye, target.GetCenterPoint(), LayerMask.GetMask("Default", "static_solid", "terrain", "viewblock"), QueryTriggerInteraction.Ignore);
    }
    public bool CanHearTarget(Character target) => target && m_character && Vector3.Distance(target.transform.position, transform.position) <= m_hearRange;
    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true; m_patrolPoint = point;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) { m_nview.GetZDO().Set("patrol", true); m_nview.GetZDO().Set("patrolPoint", point); }
    }
    public void StopMoving() { m_moving = false; }
    public bool HavePath(Vector3 target)
    {
        if (Time.time - m_lastFindPathTime > 1f || Vector3.Distance(target, m_lastPathTarget) > 0.5f)
        {
            m_lastFindPathTime = Time.time; m_lastPathTarget = target;
            m_pathOk = !Pathfinding.instance || Pathfinding.instance.HavePath(transform.position, target, m_pathAgentType);
        }
        return m_pathOk;
    }
    // Steps toward the point at walking or running speed on the ground; true once within dist.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 pos = transform.position, d = point - pos; d.y = 0f;
        if (d.magnitude <= Mathf.Max(dist, 0.05f)) { StopMoving(); return true; }
        float speed = run ? m_character.m_runSpeed : m_character.m_walkSpeed;
        Vector3 next = pos + d.normalized * Mathf.Min(speed * dt, d.magnitude);
        if (ZoneSystem.instance)
        {
            float ground = ZoneSystem.instance.GetGroundHeight(next), water = ZoneSystem.instance.m_waterLevel;
            bool deep = ground < water - (m_pathAgentType == Pathfinding.AgentType.HumanoidNoSwim ? 0.4f : m_character.m_swimDepth);
            if ((deep && (m_avoidWater || !m_character.m_canSwim)) || (m_avoidLand && ground > water)) { StopMoving(); m_character.SetLookDir(d); return false; }
            next.y = m_character.GroundLevel(next);
        }
        // The position is set directly each step, so the creature slides straight toward the
        // point. The game's BaseAI instead follows a path from its Pathfinding and steers the
        // character by a move direction.
        transform.position = next;
        m_character.SetLookDir(d);
        m_moving = true;
        return false;
    }
    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from; away.y = 0f;
        if (away.sqrMagnitude < 0.01f) away = transform.forward;
        MoveTo(dt, transform.position + away.normalized * 10f, 0f, true);
        return true;
    }
    // Wanders to random points around the centre, pausing between walks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RandomMovement(float dt, Vector3 centre, bool snapToGround)
    {
        m_randomMoveTimer -= dt;
        if (m_randomMoveTimer <= 0f)
        {
            m_randomMoveTimer = m_randomMoveInterval * UnityEngine.Random.Range(0.7f, 1.3f);
            Vector2 r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = centre + new Vector3(r.x, 0f, r.y);
            if (snapToGround && ZoneSystem.instance) m_randomMoveTarget.y = ZoneSystem.instance.GetGroundHeight(m_randomMoveTarget);
            m_haveRandomTarget = HavePath(m_randomMoveTarget);
        }
        if (m_haveRandomTarget && MoveTo(dt, m_randomMoveTarget, 0.5f, false)) m_haveRandomTarget = false;
        if (!m_haveRandomTarget) StopMoving();
    }
    // Every ten idle seconds the creature may make its idle sound.
    public void IdleSound(float dt)
    {
        // In this stub the interval is fixed at ten seconds. The game's BaseAI takes it from its
        // own idle sound interval field.
        if ((m_idleSoundTimer += dt) < 10f) return;
        m_idleSoundTimer = 0f;
        if (m_idleSound != null && UnityEngine.Random.value < m_idleSoundChance) m_idleSound.Create(transform.position, transform.rotation);
    }
}

public class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public bool m_sleeping;
    public float m_maxChaseDistance;
    public List<ItemDrop> m_consumeItems;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public Humanoid m_humanoid;
    public float m_updateTargetTimer, m_lostTargetTimer, m_calmTimer;

    public override void Awake() { base.Awake(); m_humanoid = m_character as Humanoid; }
    public override Character GetTargetCreature() => m_targetCreature;
    public void SetTarget(Character target) { m_targetCreature = target; m_lostTargetTimer = 0f; }
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public override void OnDamaged(Character attacker)
    {
        base.OnDamaged(attacker);
        if (!m_targetCreature && IsEnemy(m_character, attacker)) SetTarget(attacker);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_character || m_character.IsDead()) return false;
        if (m_sleeping) return true;
        UpdateTarget(m_humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        Character target = m_targetCreature;
        if (target && !target.IsDead())
        {
            m_calmTimer = 0f;
            if (m_humanoid) m_humanoid.EquipBestWeapon(target, m_targetStatic, null, null);
            ItemDrop.ItemData weapon = SelectBestAttack(m_humanoid, dt);
            if (weapon == null) { StopMoving(); return true; }
            float gap = Vector3.Distance(new Vector3(target.transform.position.x, 0f, target.transform.position.z), new Vector3(transform.position.x, 0f, transform.position.z)) - target.m_radius;
            float range = weapon.m_shared.m_aiAttackRange;
            Attack swing = weapon.m_shared.m_attack;
            if (swing != null && swing.m_attackType != Attack.AttackType.Projectile) range = Mathf.Min(range, swing.m_attackRange);
            if (gap > range) { MoveTo(dt, target.transform.position, range + target.m_radius - 0.1f, true); return true; }
            StopMoving();
            m_character.SetLookDir(target.transform.position - transform.position);
            if (m_humanoid && (canSeeTarget || canHearTarget) && Time.time - weapon.m_lastAttackTime >= weapon.m_shared.m_aiAttackInterval && !m_humanoid.InAttack())
                m_humanoid.StartAttack(target, false);
            return true;
        }
        m_calmTimer += dt;
        if (m_calmTimer > 10f && m_humanoid) m_humanoid.HideHandItems();
        if (m_alerted && m_calmTimer > 5f) SetAlerted(false);
        Vector3 centre = m_patrol ? m_patrolPoint : m_spawnPoint;
        RandomMovement(dt, centre, true);
        IdleSound(dt);
        return true;
    }
    // Keeps the current target while it can be perceived, otherwise looks for the nearest enemy once a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        if (m_targetCreature && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature && m_maxChaseDistance > 0f && Vector3.Distance(m_targetCreature.transform.position, m_spawnPoint) > m_maxChaseDistance + m_randomMoveRange) m_targetCreature = null;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 1f;
            Character best = null; float bestDistance = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c.IsDead() || !IsEnemy(m_character, c) || (!CanSeeTarget(c) && !CanHearTarget(c))) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < bestDistance) { bestDistance = d; best = c; }
            }
            if (best && (!m_targetCreature || bestDistance + 2f < Vector3.Distance(m_targetCreature.transform.position, transform.position))) SetTarget(best);
        }
        if (m_targetCreature)
        {
            canSeeTarget = CanSeeTarget(m_targetCreature); canHearTarget = CanHearTarget(m_targetCreature);
            if (canSeeTarget || canHearTarget) { m_lostTargetTimer = 0f; SetAlerted(true); }
            else if ((m_lostTargetTimer += dt) > 15f) m_targetCreature = null;
        }
        return m_targetCreature;
    }
    // The strongest weapon in hand or carried; unarmed when nothing else.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt)
    {
        if (!humanoid) return null;
        ItemDrop.ItemData current = humanoid.GetCurrentWeapon();
        if (current != null && current.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy) return current;
        return humanoid.m_unarmedWeapon ? humanoid.m_unarmedWeapon.m_itemData : null;
    }
}

public class AnimalAI : BaseAI
{
    public float m_fleeRange = 12f;
    public override bool UpdateAI(float dt)
    {
        if (!m_character || m_character.IsDead()) return false;
        foreach (Character c in Character.GetAllCharacters())
            if (c && !c.IsDead() && IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, transform.position) < m_fleeRange) { Flee(dt, c.transform.position); return true; }
        RandomMovement(dt, m_spawnPoint, true);
        return true;
    }
}

public class StaticTarget : MonoBehaviour { }

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid, HumanoidNoSwim }
    public static Pathfinding instance;
    public float m_maxStep = 1.5f;
    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    // A straight walk over the terrain: no cliff steeper than the step limit, no deep water for non-swimmers.
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType)
    {
        // This stub only checks the straight line between the two points, sampling the ground
        // height about once per metre. The game's Pathfinding searches a navigation mesh, so it
        // can find a way around a cliff or water that blocks the straight line.
        if (!ZoneSystem.instance) return true;
        float water = ZoneSystem.instance.m_waterLevel, distance = Vector3.Distance(new Vector3(from.x, 0f, from.z), new Vector3(to.x, 0f, to.z));
        int steps = Mathf.Max(1, Mathf.CeilToInt(distance));
        float previous = ZoneSystem.instance.GetGroundHeight(from);
        for (int i = 1; i <= steps; i++)
        {
            float h = ZoneSystem.instance.GetGroundHeight(Vector3.Lerp(from, to, (float)i / steps));
            if (agentType == AgentType.HumanoidNoSwim && h < water - 0.4f) return false;
            if (h > water && Mathf.Abs(h - previous) > m_maxStep * distance / steps) return false;
            previous = h;
        }
        return true;
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    public Dictionary<Character, bool> m_huds = new Dictionary<Character, bool>();
    public void Awake() { instance = this; m_huds = new Dictionary<Character, bool>(); }
    public void OnDestroy() { if (instance == this) instance = null; }
    public void LateUpdate() { if (Player.m_localPlayer) UpdateHuds(Player.m_localPlayer, Time.deltaTime); }
    // One bar per creature near the player; prints when a bar appears or its colour (hostile or not) changes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        List<Character> gone = new List<Character>();
        foreach (Character c in m_huds.Keys) if (!c || c.IsDead() || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) gone.Add(c);
        foreach (Character c in gone) m_huds.Remove(c);
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == player || c.IsDead() || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            bool hostile = BaseAI.IsEnemy(c, player);
            if (m_huds.TryGetValue(c, out bool shown) && shown == hostile) continue;
            m_huds[c] = hostile;
            // This stub writes a console line where the game's EnemyHud builds and updates a
            // health bar object for the creature.
            Console.WriteLine("HUD " + c.DisplayName() + (hostile ? " hostile" : " neutral"));
        }
    }
}
