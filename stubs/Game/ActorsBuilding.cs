// Stand-in for the game's built and placed objects (PrivateArea, EffectArea, WearNTear, Destructible, Piece, Container and the other world parts).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "Ward";
    public float m_radius = 10f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    public void Awake() { if (!m_allAreas.Contains(this)) m_allAreas.Add(this); }
    public void OnDestroy() { m_allAreas.Remove(this); }
    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 d = point - transform.position; d.y = 0f;
        return d.magnitude < m_radius + radius;
    }
}

public class EffectArea : MonoBehaviour
{
    /// <summary>
    /// Only PlayerBase is defined in this stub. The game's EffectArea.Type has further flags, such
    /// as Heat and Fire.
    /// </summary>
    [Flags] public enum Type { None = 0, PlayerBase = 4 }
    public static List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public void Awake() { if (!s_allAreas.Contains(this)) s_allAreas.Add(this); }
    public void OnDestroy() { s_allAreas.Remove(this); }
    // The first active area of that type whose colliders contain the point (within radius).
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f)
    {
        s_allAreas.RemoveAll(a => !a);
        foreach (EffectArea area in s_allAreas)
        {
            if ((area.m_type & type) == 0 || !area.isActiveAndEnabled) continue;
            foreach (Collider c in area.GetComponents<Collider>())
                if (c && c.enabled && Vector3.Distance(c.ClosestPoint(point), point) <= radius + 0.001f) return area;
        }
        return null;
    }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public bool m_triggerPrivateArea = true;
    public EffectList m_destroyedEffect = new EffectList();
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void Damage(HitData hit) { if (hit != null && m_nview && m_nview.IsValid()) RPC_Damage(ZDOMan.GetSessionID(), hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_triggerPrivateArea && m_nview && m_nview.IsOwner()) foreach (PrivateArea area in PrivateArea.m_allAreas)
            if (area && area.IsInside(transform.position, 0f)) Console.WriteLine("WARD " + area.m_name + " flashes: protected piece hit");
        // The damage is used as a raw sum here. The game's WearNTear first scales each damage type
        // by its damage modifiers.
        if (Structure.Hit(this, m_nview, m_health, hit)) m_destroyedEffect?.Create(transform.position, transform.rotation);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void Damage(HitData hit) { if (hit != null && m_nview && m_nview.IsValid()) RPC_Damage(ZDOMan.GetSessionID(), hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // Here any hit with positive damage counts. The game's Destructible also ignores hits from
        // tools below its minimum tool tier and applies its damage modifiers.
        if (!Structure.Hit(this, m_nview, m_health, hit)) return;
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        if (m_spawnWhenDestroyed) GameHost.SpawnObject(m_spawnWhenDestroyed.name, transform.position, transform.rotation);
    }
}

public static class Structure
{
    // Health on the ZDO; chop and pickaxe count against objects. True when the hit destroyed it.
    public static bool Hit(Component c, ZNetView view, float maxHealth, HitData hit)
    {
        if (hit == null || !view || !view.IsValid() || !view.IsOwner()) return false;
        ZDO zdo = view.GetZDO();
        float health = zdo.GetFloat("health", maxHealth), damage = hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (health <= 0f || damage <= 0f) return false;
        health = Mathf.Max(0f, health - damage);
        zdo.Set("health", health);
        string name = c.gameObject.name.Replace("(Clone)", "");
        Console.WriteLine("DAMAGE " + name + " -" + Character.F1(damage) + " health=" + Character.F1(health));
        if (health > 0f) return false;
        Console.WriteLine("DESTROYED " + name);
        if (ZNetScene.instance) ZNetScene.instance.Destroy(c.gameObject);
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    // A negative creator in a prefab means "placed by the local player"; it is written to the ZDO on first wake.
    public long m_creator;
    public ZNetView m_nview;
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_creator != 0 && m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong("creator", 0L) == 0L)
            SetCreator(m_creator < 0 ? (Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : ZDOMan.GetSessionID()) : m_creator);
    }
    public void SetCreator(long uid) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid); }
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : 0L;
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public Inventory m_inventory;
    public void Awake() { m_inventory = new Inventory(m_name, m_width, m_height); }
}

public class Ship : MonoBehaviour { }
public class Plant : MonoBehaviour { }
public class TerrainComp : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
