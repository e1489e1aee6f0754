// Stand-in for the game's character visuals and sync parts (VisEquipment, ZSyncAnimation, ZSyncTransform, FootStep, PlayerController, NpcTalk).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// VisEquipment stores the requested item hashes and compares them each LateUpdate with the current
/// ones. When a slot changes, its old attachment is destroyed. If the scene knows the new hash, the
/// slot gets an empty child named after the slot and the prefab, and chest and shoulder slots also
/// have their cloth components enabled. ZSyncAnimation prints each trigger with the character's
/// name before setting it on the child Animator.
/// </summary>
public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public bool m_randomModelIndex;
    public Player m_playerComponent;
    public int m_modelIndex, m_currentModelIndex = -1;
    public Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    public int m_rightItem, m_leftItem, m_leftItemVariant, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_shoulderItemVariant, m_hairItem, m_beardItem;
    public int m_leftBackItem, m_leftBackItemVariant, m_rightBackItem;
    public int m_currentRightItemHash, m_currentLeftItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash;
    public int m_currentShoulderItemHash, m_currentHairItemHash, m_currentBeardItemHash, m_currentLeftBackItemHash, m_currentRightBackItemHash;
    public GameObject[] m_models = new GameObject[0];
    public Dictionary<string, GameObject> m_attached;

    public void Awake() { m_attached = new Dictionary<string, GameObject>(); }
    public void SetModel(int index) { m_modelIndex = index; }
    public void SetSkinColor(Vector3 color) { m_skinColor = color; }
    public void SetHairColor(Vector3 color) { m_hairColor = color; }
    public void SetRightItem(int hash) { m_rightItem = hash; }
    public void SetLeftItem(int hash, int variant) { m_leftItem = hash; m_leftItemVariant = variant; }
    public void SetChestItem(int hash) { m_chestItem = hash; }
    public void SetLegItem(int hash) { m_legItem = hash; }
    public void SetHelmetItem(int hash) { m_helmetItem = hash; }
    public void SetShoulderItem(int hash, int variant) { m_shoulderItem = hash; m_shoulderItemVariant = variant; }
    public void SetHairItem(int hash) { m_hairItem = hash; }
    public void SetBeardItem(int hash) { m_beardItem = hash; }
    public void SetLeftBackItem(int hash, int variant, int unused) { m_leftBackItem = hash; m_leftBackItemVariant = variant; }
    public void SetRightBackItem(int hash, int unused) { m_rightBackItem = hash; }
    public void LateUpdate() { UpdateVisuals(); }
    // Brings the shown body and attachments in line with the requested hashes.
    public void UpdateVisuals()
    {
        if (m_currentModelIndex != m_modelIndex) UpdateBaseModel();
        Attach("right", ref m_currentRightItemHash, m_rightItem);
        Attach("left", ref m_currentLeftItemHash, m_leftItem);
        Attach("chest", ref m_currentChestItemHash, m_chestItem);
        Attach("legs", ref m_currentLegItemHash, m_legItem);
        Attach("helmet", ref m_currentHelmetItemHash, m_helmetItem);
        Attach("shoulder", ref m_currentShoulderItemHash, m_shoulderItem);
        Attach("hair", ref m_currentHairItemHash, m_hairItem);
        Attach("beard", ref m_currentBeardItemHash, m_beardItem);
        Attach("backLeft", ref m_currentLeftBackItemHash, m_leftBackItem);
        Attach("backRight", ref m_currentRightBackItemHash, m_rightBackItem);
    }
    public void UpdateBaseModel()
    {
        m_currentModelIndex = m_modelIndex;
        for (int i = 0; i < m_models.Length; i++) if (m_models[i]) m_models[i].SetActive(i == m_modelIndex);
    }
    public void Attach(string slot, ref int current, int wanted)
    {
        if (current == wanted) return;
        current = wanted;
        if (m_attached == null) m_attached = new Dictionary<string, GameObject>();
        if (m_attached.TryGetValue(slot, out GameObject old) && old) Destroy(old);
        m_attached.Remove(slot);
        GameObject prefab = wanted != 0 && ZNetScene.instance ? ZNetScene.instance.GetPrefab(wanted) : null;
        if (!prefab) return;
        GameObject shown = new GameObject("attach_" + slot + "_" + prefab.name);
        shown.transform.SetParent(transform, false);
        m_attached[slot] = shown;
        if (slot == "chest" || slot == "shoulder") SetupCloth(shown, prefab);
    }
    // Cloth on a worn chest or cape follows the wearer: each cloth part is bound to this character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupCloth(GameObject go, GameObject source)
    {
        foreach (MonoBehaviour part in go.GetComponentsInChildren<MonoBehaviour>(true))
            if (part && part.GetType().Name.Contains("Cloth")) part.enabled = true;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;
    public void Awake() { m_animator = GetComponentInChildren<Animator>(); }
    public void SetTrigger(string name)
    {
        Character c = GetComponent<Character>();
        Console.WriteLine("ANIM " + (c ? c.DisplayName() : gameObject.name) + " " + name);
        if (!m_animator) m_animator = GetComponentInChildren<Animator>();
        if (m_animator) m_animator.SetTrigger(name);
    }
}

/// <summary>
/// Empty in this stub; the game's class keeps the object's transform in step over the network.
/// </summary>
public class ZSyncTransform : MonoBehaviour { }
/// <summary>
/// Empty in this stub; the game's class plays footstep effects as the character moves.
/// </summary>
public class FootStep : MonoBehaviour { }
public class PlayerController : MonoBehaviour { public Player m_character; public void Awake() { m_character = GetComponent<Player>(); } }
public class NpcTalk : MonoBehaviour
{
    public string m_name = "";
    public EffectList m_randomGreetFX = new EffectList();
}
