// Stand-in for the game's characters (Character, Humanoid, Player): health on the ZDO, damage, death, equipment.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps each character's health, level and tamed flag on its ZDO, falling back to the fields when
/// there is none. Damage runs a hit through resistance and armor into the health. On death a
/// character creates its effects, hands its drops to a ragdoll or scatters them, and removes
/// itself. Humanoid adds an inventory with equip slots and timed attacks, and Player keeps a list
/// of players.
/// </summary>
public interface IDestructible { void Damage(HitData hit); }

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Boss, Dverger }
    public static List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public string m_group = "";
    public string m_defeatSetGlobalKey = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 10f;
    public bool m_boss;
    public bool m_tamed;
    public bool m_canSwim = true;
    public float m_swimDepth = 1.5f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 5f;
    public float m_radius = 0.4f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public Action m_onDeath;
    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public bool m_dead;
    public Vector3 m_velocity;
    public Vector3 m_lastPosition;

    public static List<Character> GetAllCharacters() => s_characters;
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (c && Vector3.Distance(c.transform.position, point) <= radius) characters.Add(c);
    }
    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_baseAI = GetComponent<BaseAI>();
        m_lastPosition = transform.position;
        if (!s_characters.Contains(this)) s_characters.Add(this);
        // A creature that comes tamed keeps that on its ZDO, as a taming would write it.
        if (m_tamed && IsOwner()) Zdo().Set("tamed", true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start() { m_lastPosition = transform.position; }
    public virtual void Update()
    {
        float dt = Time.deltaTime;
        if (dt > 0f) { m_velocity = (transform.position - m_lastPosition) * (1f / dt); }
        m_lastPosition = transform.position;
        if (m_dead || !IsOwner() || !ZoneSystem.instance) return;
        Vector3 p = transform.position;
        float y = GroundLevel(p);
        // The owner sets the height straight to the ground or swim level every frame, with no
        // falling, jumping or slope handling. The game moves characters with a Rigidbody and
        // physics instead.
        if (Mathf.Abs(p.y - y) > 0.05f) { p.y = y; transform.position = p; m_lastPosition = p; }
    }
    public virtual void OnDestroy() { s_characters.Remove(this); }
    // The height a character stands at: the ground, or the swimming height over deep water.
    public float GroundLevel(Vector3 p)
    {
        float ground = ZoneSystem.instance.GetGroundHeight(p);
        float water = ZoneSystem.instance.m_waterLevel;
        return m_canSwim && ground < water - m_swimDepth ? water - m_swimDepth : ground;
    }
    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();
    public ZDO Zdo() => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public bool IsPlayer() => this is Player;
    public bool IsTamed() { ZDO z = Zdo(); return z != null ? z.GetBool("tamed", m_tamed) : m_tamed; }
    public bool IsDead() => m_dead;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZDOID GetZDOID() { ZDO z = Zdo(); return z != null ? z.m_uid : default(ZDOID); }
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 0.9f;
    public Vector3 GetVelocity() => m_velocity;
    public int GetLevel() { ZDO z = Zdo(); return z != null ? Mathf.Max(1, z.GetInt("level", 1)) : 1; }
    public float GetMaxHealth() { ZDO z = Zdo(); return z != null ? z.GetFloat("max_health", m_health * GetLevel()) : m_health; }
    public void SetMaxHealth(float health) { Zdo()?.Set("max_health", health); if (GetHealth() > health) SetHealth(health); }
    public float GetHealth() { ZDO z = Zdo(); return z != null ? z.GetFloat("health", GetMaxHealth()) : m_health; }
    public void SetHealth(float health) { Zdo()?.Set("health", Mathf.Max(0f, Mathf.Min(health, GetMaxHealth()))); }
    public float GetHealthPercentage() { float max = GetMaxHealth(); return max > 0f ? GetHealth() / max : 0f; }
    public bool IsSwimming()
    {
        if (!ZoneSystem.instance || !m_canSwim) return false;
        Vector3 p = transform.position;
        return ZoneSystem.instance.GetGroundHeight(p) < ZoneSystem.instance.m_waterLevel - m_swimDepth && p.y < ZoneSystem.instance.m_waterLevel;
    }
    public bool IsOnGround() => !ZoneSystem.instance || (!IsSwimming() && transform.position.y <= ZoneSystem.instance.GetGroundHeight(transform.position) + 0.2f);
    public virtual bool InAttack() => false;
    public void SetLookDir(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir.normalized);
    }
    public virtual float GetBodyArmor() => 0f;
    public static string F1(float v) => v.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
    public string DisplayName() => !string.IsNullOrEmpty(m_name) ? m_name : gameObject.name.Replace("(Clone)", "");

    public void Damage(HitData hit)
    {
        if (hit == null || !m_nview || !m_nview.IsValid()) return;
        // This stub handles the hit in place instead of sending a Damage RPC to the owner as the
        // game does. A hit on a character this instance does not own is therefore dropped by the
        // owner check in RPC_Damage.
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }
    // Runs on the owner: aggravation, resistances, armor, then the health change.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || !IsOwner() || m_dead || GetHealth() <= 0f) return;
        Character attacker = hit.GetAttacker();
        if (attacker && m_baseAI) m_baseAI.OnDamaged(attacker);
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        ApplyDamage(hit, true, true, mod);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead || !IsOwner()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        float health = GetHealth() - total;
        SetHealth(health);
        if (showDamageText) Console.WriteLine("DAMAGE " + DisplayName() + " -" + F1(total) + " health=" + F1(Mathf.Max(0f, health)));
        CheckDeath();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (m_dead || !IsOwner()) return;
        if (GetHealth() <= 0f) OnDeath();
    }
    // Death on the owner: effects (ragdoll), drops, the defeat key, then the object is removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        Console.WriteLine("DEATH " + DisplayName());
        m_onDeath?.Invoke();
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        List<KeyValuePair<GameObject, int>> drops = drop ? drop.GenerateDropList() : new List<KeyValuePair<GameObject, int>>();
        bool handed = false;
        foreach (GameObject created in m_deathEffects != null ? m_deathEffects.Create(transform.position, transform.rotation) : new GameObject[0])
        {
            Ragdoll ragdoll = created ? created.GetComponent<Ragdoll>() : null;
            if (!ragdoll) continue;
            OnRagdollCreated(ragdoll);
            if (ragdoll.m_dropItems && !handed) { ragdoll.m_drops = drops; handed = true; }
        }
        if (!handed && drop) CharacterDrop.DropItems(drops, GetCenterPoint(), 0.5f);
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
    protected virtual void OnRagdollCreated(Ragdoll ragdoll) { }
}

public class Humanoid : Character
{
    [Serializable] public class ItemSet { public string m_name = ""; }
    [Serializable] public class RandomItem { }
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public bool m_deathAnimation;
    public ItemDrop m_unarmedWeapon;
    public string m_hairItem = "";
    public string m_beardItem = "";
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_ammoItem;
    public ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;
    public Attack m_currentAttack;
    public VisEquipment m_visEquipment;
    public ZSyncAnimation m_zanim;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;
    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
        m_visEquipment = GetComponent<VisEquipment>(); m_zanim = GetComponent<ZSyncAnimation>();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
        base.Start();
        if (!IsOwner() || m_dead) return;
        if (m_inventory.GetAllItems().Count == 0)
        {
            foreach (GameObject prefab in m_defaultItems ?? new GameObject[0]) GiveItem(prefab);
            if (m_randomWeapon != null && m_randomWeapon.Length > 0) GiveItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        }
        EquipDefault();
    }
    public void GiveItem(GameObject prefab)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone(); item.m_dropPrefab = prefab;
        m_inventory.AddItem(item);
    }
    public void EquipDefault()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            if (!item.m_equipped && (item.IsArmor() || (item.IsWeapon() && m_rightItem == null))) EquipItem(item, false);
        SetupEquipment();
    }
    public override void Update()
    {
        base.Update();
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(Time.deltaTime);
            if (m_currentAttack.IsDone()) m_currentAttack = null;
        }
    }
    public Inventory GetInventory() => m_inventory;
    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) armor += item.GetArmor();
        return armor;
    }
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem || item == m_shoulderItem || item == m_ammoItem);
    /// <summary>
    /// triggerEquipEffects is ignored here and no equip effects or animations play, unlike the
    /// game. Slot clearing and the visual update still happen.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false); m_rightItem = item;
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) UnequipItem(m_leftItem, false);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, false);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }
    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_ammoItem })
            if (item != null) UnequipItem(item, false);
    }
    // Puts the hand items away (kept as hidden items); false when the hands were already empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return false;
        ItemDrop.ItemData right = m_rightItem, left = onlyRightHand ? null : m_leftItem;
        if (right != null) UnequipItem(right, false);
        if (left != null) UnequipItem(left, false);
        m_hiddenRightItem = right; m_hiddenLeftItem = left;
        return true;
    }
    public void ShowHandItems()
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        if (right != null) EquipItem(right, false);
        if (left != null) EquipItem(left, false);
    }
    // Picks the strongest weapon carried for the current fight.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        if (m_hiddenRightItem != null || m_hiddenLeftItem != null) ShowHandItems();
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.IsWeapon() && item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy && (best == null || item.m_shared.m_damages.GetTotalDamage() > best.m_shared.m_damages.GetTotalDamage()))
                best = item;
        if (best != null && !IsItemEquiped(best)) EquipItem(best, true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_dead || InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack source = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (source == null || string.IsNullOrEmpty(source.m_attackAnimation)) return false;
        Attack attack = source.Clone();
        if (!attack.Start(this, weapon, target)) return false;
        m_currentAttack = attack;
        weapon.m_lastAttackTime = Time.time;
        if (m_zanim) m_zanim.SetTrigger(attack.m_attackAnimation);
        return true;
    }
    // The moment of the swing when the hit lands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_currentAttack != null) m_currentAttack.OnAttackTrigger();
    }
    public void SetHair(string hair) { m_hairItem = hair ?? ""; Zdo()?.Set("hairItem", m_hairItem); SetupEquipment(); }
    public void SetBeard(string beard) { m_beardItem = beard ?? ""; Zdo()?.Set("beardItem", m_beardItem); SetupEquipment(); }
    public void SetupEquipment() { if (m_visEquipment) SetupVisEquipment(m_visEquipment, false); }
    // Copies what is worn onto a visual equipment component (this character's own, or its ragdoll's).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!visEq) return;
        if (!isRagdoll)
        {
            visEq.SetLeftItem(Hash(m_leftItem), 0); visEq.SetRightItem(Hash(m_rightItem));
            visEq.SetLeftBackItem(Hash(m_hiddenLeftItem), 0, 0); visEq.SetRightBackItem(Hash(m_hiddenRightItem), 0);
        }
        visEq.SetChestItem(Hash(m_chestItem)); visEq.SetLegItem(Hash(m_legItem)); visEq.SetHelmetItem(Hash(m_helmetItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), 0);
        visEq.SetHairItem(string.IsNullOrEmpty(m_hairItem) ? 0 : m_hairItem.GetStableHashCode());
        visEq.SetBeardItem(string.IsNullOrEmpty(m_beardItem) ? 0 : m_beardItem.GetStableHashCode());
    }
    public static int Hash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;
    protected override void OnRagdollCreated(Ragdoll ragdoll)
    {
        VisEquipment visEq = ragdoll.GetComponent<VisEquipment>();
        if (visEq) SetupVisEquipment(visEq, true);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    public static List<Player> GetAllPlayers() => s_players;
    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player p in s_players)
            if (p && Vector3.Distance(p.transform.position, point) <= range) return true;
        return false;
    }
    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (!m_localPlayer) m_localPlayer = this;
    }
    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }
    public long GetPlayerID() => ZDOMan.GetSessionID();
    // The player is not removed on death: it falls, shows its ragdoll and gets up again with full health.
    public override void OnDeath()
    {
        if (m_dead) return;
        Console.WriteLine("DEATH " + DisplayName() + " (player respawns)");
        m_onDeath?.Invoke();
        foreach (GameObject created in m_deathEffects != null ? m_deathEffects.Create(transform.position, transform.rotation) : new GameObject[0])
            if (created && created.GetComponent<Ragdoll>()) OnRagdollCreated(created.GetComponent<Ragdoll>());
        SetHealth(GetMaxHealth());
    }
}
