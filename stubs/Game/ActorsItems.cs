// Stand-in for the game's items, attacks, hits and effects (ItemDrop, Attack, HitData, EffectList, Ragdoll, CharacterDrop, Inventory).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Models items, attacks, hits and their effects. Attacks are timed: after a set delay they hit
/// characters in reach. Damage is a bundle of typed values scaled by resistances and armor. Effects
/// and ragdolls are spawned, ragdolls drop their loot after a delay, random drop lists are rolled,
/// and the inventory is a flat list capped at width times height.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder, Ammo, Torch, Tool, Customization, Misc }
        public enum AiTarget { Enemy }
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public HitData.DamageTypes m_damages;
            public float m_aiAttackRange = 2f, m_aiAttackRangeMin, m_aiAttackInterval = 2f, m_aiAttackMaxAngle = 45f;
            public bool m_aiWhenWalking = true, m_aiWhenSwiming = true, m_useDurability = true;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            public Material m_armorMaterial;
            public string m_ammoType = "";
            public float m_armor, m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_equipStatusEffect, m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
        }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1;
        public bool m_equipped;
        public float m_lastAttackTime;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;
        public bool IsArmor() => m_shared.m_itemType == ItemType.Chest || m_shared.m_itemType == ItemType.Legs || m_shared.m_itemType == ItemType.Helmet || m_shared.m_itemType == ItemType.Shoulder;
    }
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (string.IsNullOrEmpty(m_itemData.m_shared.m_name)) m_itemData.m_shared.m_name = gameObject.name.Replace("(Clone)", "");
        if (m_nview && m_nview.IsValid()) m_itemData.m_stack = Mathf.Max(1, m_nview.GetZDO().GetInt("stack", m_itemData.m_stack));
    }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Projectile }
    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f, m_attackAngle = 90f, m_damageMultiplier = 1f;
    public float m_attackHitTime = 0.4f, m_attackDuration = 1f;
    public bool m_hitFriendly;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon, m_ammoItem;
    public Character m_target;
    public float m_time;
    public bool m_triggered, m_done;
    public Attack Clone() => (Attack)MemberwiseClone();
    public bool IsDone() => m_done;
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character; m_weapon = weapon; m_target = target; m_time = 0f; m_triggered = m_done = false;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            if (!HaveAmmo(character, weapon) || !UseAmmo(out ItemDrop.ItemData ammo)) return false;
            m_ammoItem = ammo;
        }
        return true;
    }
    public void Update(float dt)
    {
        if (m_done) return;
        m_time += dt;
        if (!m_triggered && m_time >= m_attackHitTime) { m_triggered = true; if (m_character) m_character.OnAttackTrigger(); }
        if (m_time >= m_attackDuration) m_done = true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (weapon == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        return character && FindAmmo(character, weapon.m_shared.m_ammoType) != null;
    }
    public static ItemDrop.ItemData FindAmmo(Humanoid character, string ammoType)
    {
        ItemDrop.ItemData equipped = character.GetAmmoItem();
        if (equipped != null && equipped.m_shared.m_ammoType == ammoType && equipped.m_stack > 0) return equipped;
        foreach (ItemDrop.ItemData item in character.GetInventory().GetAllItems())
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == ammoType && item.m_stack > 0) return item;
        return null;
    }
    // Takes one piece of ammunition out of the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = m_character ? FindAmmo(m_character, m_weapon.m_shared.m_ammoType) : null;
        if (ammoItem == null) return false;
        m_ammoItem = ammoItem;
        if (--ammoItem.m_stack <= 0) { m_character.UnequipItem(ammoItem, false); m_character.GetInventory().RemoveItem(ammoItem); }
        return true;
    }
    // Strikes whoever stands within reach in front of the attacker (always the target when in reach).
    public void OnAttackTrigger()
    {
        if (!m_character || m_character.IsDead()) return;
        // A projectile attack spawns no projectile here. It strikes only its target, and only when
        // that target is already within m_attackRange plus its radius. In the game the shot is a
        // flying object that can hit whatever it meets.
        bool ranged = m_attackType == AttackType.Projectile;
        Vector3 origin = m_character.GetCenterPoint();
        List<Character> victims = new List<Character>();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == m_character || c.IsDead()) continue;
            Vector3 to = c.GetCenterPoint() - origin;
            float reach = m_attackRange + c.m_radius;
            if (to.magnitude > reach) continue;
            Vector3 flat = to; flat.y = 0f;
            bool inFront = flat.sqrMagnitude < 0.01f || Vector3.Angle(m_character.transform.forward, flat) <= m_attackAngle * 0.5f;
            if (c == m_target || (!ranged && inFront)) victims.Add(c);
        }
        foreach (Character victim in victims)
        {
            if (!m_hitFriendly && !m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, victim)) continue;
            HitData hit = new HitData();
            hit.m_damage = m_weapon.m_shared.m_damages;
            if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.m_shared.m_damages);
            hit.m_damage.Modify(m_damageMultiplier);
            hit.m_point = victim.GetCenterPoint(); hit.m_dir = (victim.transform.position - m_character.transform.position).normalized;
            hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hit.SetAttacker(m_character);
            victim.Damage(hit);
            if (ranged) break;
        }
    }
}

public class StatusEffect { public string m_name = ""; }

[Serializable]
public class HitData
{
    public enum HitType { EnemyHit, PlayerHit }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    [Serializable] public struct DamageModPair { }
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public static float Factor(DamageModifier m) => m switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune or DamageModifier.Ignore => 0f, _ => 1f
        };
    }
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public void Add(DamageTypes o) { m_damage += o.m_damage; m_blunt += o.m_blunt; m_slash += o.m_slash; m_pierce += o.m_pierce; m_chop += o.m_chop; m_pickaxe += o.m_pickaxe; m_fire += o.m_fire; m_frost += o.m_frost; m_lightning += o.m_lightning; m_poison += o.m_poison; m_spirit += o.m_spirit; }
        public void Modify(float f) { m_damage *= f; m_blunt *= f; m_slash *= f; m_pierce *= f; m_chop *= f; m_pickaxe *= f; m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f; }
    }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public ZDOID m_attacker;
    public HitType m_hitType;
    public void SetAttacker(Character attacker) { m_attacker = attacker ? attacker.GetZDOID() : default(ZDOID); }
    public Character GetAttacker()
    {
        if (m_attacker == default(ZDOID) || !ZNetScene.instance) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
    // Scales each damage type by the receiver's modifier; reports the one that changed the most.
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float before = GetTotalDamage();
        m_damage.m_blunt *= DamageModifiers.Factor(modifiers.m_blunt); m_damage.m_slash *= DamageModifiers.Factor(modifiers.m_slash);
        m_damage.m_pierce *= DamageModifiers.Factor(modifiers.m_pierce); m_damage.m_chop *= DamageModifiers.Factor(modifiers.m_chop);
        m_damage.m_pickaxe *= DamageModifiers.Factor(modifiers.m_pickaxe); m_damage.m_fire *= DamageModifiers.Factor(modifiers.m_fire);
        m_damage.m_frost *= DamageModifiers.Factor(modifiers.m_frost); m_damage.m_lightning *= DamageModifiers.Factor(modifiers.m_lightning);
        m_damage.m_poison *= DamageModifiers.Factor(modifiers.m_poison); m_damage.m_spirit *= DamageModifiers.Factor(modifiers.m_spirit);
        float after = GetTotalDamage();
        if (after < before) significantModifier = after <= 0f ? DamageModifier.Immune : DamageModifier.Resistant;
        else if (after > before) significantModifier = DamageModifier.Weak;
    }
    // Armor absorbs part of every damage type: a hit of d against armor a keeps d*d/(d+a).
    public void ApplyArmor(float armor)
    {
        if (armor <= 0f) return;
        static float Reduce(float d, float a) => d <= 0f ? d : d * d / (d + a);
        m_damage.m_damage = Reduce(m_damage.m_damage, armor); m_damage.m_blunt = Reduce(m_damage.m_blunt, armor);
        m_damage.m_slash = Reduce(m_damage.m_slash, armor); m_damage.m_pierce = Reduce(m_damage.m_pierce, armor);
        m_damage.m_fire = Reduce(m_damage.m_fire, armor); m_damage.m_frost = Reduce(m_damage.m_frost, armor);
        m_damage.m_lightning = Reduce(m_damage.m_lightning, armor); m_damage.m_poison = Reduce(m_damage.m_poison, armor);
        m_damage.m_spirit = Reduce(m_damage.m_spirit, armor);
    }
}

[Serializable]
public class EffectList
{
    [Serializable] public class EffectData { public GameObject m_prefab; public bool m_enabled = true; public bool m_attach; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    // Networked prefabs (ragdolls) become world objects; the rest are short-lived sights and sounds.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs ?? new EffectData[0])
        {
            if (e == null || !e.m_enabled || !e.m_prefab) continue;
            GameObject go;
            if (e.m_prefab.GetComponent<ZNetView>() && ZNetScene.instance && ZNetScene.instance.GetPrefab(e.m_prefab.name))
                go = GameHost.SpawnObject(e.m_prefab.name, basePos, baseRot);
            else
            {
                go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
                if (e.m_attach && baseParent) go.transform.SetParent(baseParent, true);
                Console.WriteLine("EFFECT " + e.m_prefab.name + " at " + basePos);
                UnityEngine.Object.Destroy(go, 5f);
            }
            if (go) created.Add(go);
        }
        return created.ToArray();
    }
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public bool m_dropItems;
    public EffectList m_removeEffect = new EffectList();
    public List<KeyValuePair<GameObject, int>> m_drops;
    public float m_age;
    public void Update()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view && (!view.IsValid() || !view.IsOwner())) return;
        m_age += Time.deltaTime;
        if (m_age < m_ttl) return;
        m_age = float.MinValue;
        if (m_dropItems && m_drops != null) CharacterDrop.DropItems(m_drops, transform.position + Vector3.up * 0.5f, 0.75f);
        m_removeEffect?.Create(transform.position, transform.rotation);
        if (view && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer, m_levelMultiplier = true;
    }
    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;
    public void SetDropsEnabled(bool enabled) { m_dropsEnabled = enabled; }
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        if (!m_dropsEnabled) return list;
        Character character = GetComponent<Character>();
        int level = character ? character.GetLevel() : 1;
        foreach (Drop d in m_drops ?? new List<Drop>())
        {
            if (d == null || !d.m_prefab || UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) amount *= level;
            if (d.m_onePerPlayer) amount = Mathf.Min(amount, Mathf.Max(1, Player.GetAllPlayers().Count));
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
            Vector3 pos = centerPos + new Vector3(offset.x, 0f, offset.y);
            if (ZoneSystem.instance) pos.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(pos), ZoneSystem.instance.m_waterLevel) + 0.1f;
            GameObject go = ZNetScene.instance && ZNetScene.instance.GetPrefab(drop.Key.name) ? GameHost.SpawnObject(drop.Key.name, pos, Quaternion.identity) : UnityEngine.Object.Instantiate(drop.Key, pos, Quaternion.identity);
            if (!go) continue;
            ZNetView view = go.GetComponent<ZNetView>();
            if (view && view.IsValid()) view.GetZDO().Set("stack", drop.Value);
            ItemDrop item = go.GetComponent<ItemDrop>();
            if (item) item.m_itemData.m_stack = drop.Value;
            Console.WriteLine("DROP " + drop.Key.name + " x" + drop.Value + " at " + pos);
        }
    }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Items are never merged into existing stacks and get no grid position. Every added item
        // takes one of the width times height places, unlike the game's grid inventory, which
        // stacks matching items.
        if (item == null || m_inventory.Contains(item) || m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item); return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public void RemoveAll() { m_inventory.Clear(); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}
