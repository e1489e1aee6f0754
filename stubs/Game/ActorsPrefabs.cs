// Stand-in for the game's actor assets: player, creatures, items, ragdolls, wards and building pieces as prefabs.
using System;
using System.Collections.Generic;
using UnityEngine;
using IT = ItemDrop.ItemData.ItemType;

/// <summary>
/// Build fills the given list with a fixed set of asset roots and records each one by name in
/// s_made. Later steps look up earlier ones by name, so the order matters: effect roots, items,
/// ragdolls, creatures (which take default weapons, death effects and drops from those names), then
/// building pieces and props. Root is the only place that registers a root. Drops and Creature
/// throw on a name that is not made yet, while Effects silently skips it. Item derives the stack
/// size, ammo type, attack type and AI range from the item type: for example, a 1.9 sword range
/// gives an AI range of 1.6, and bows always get 25.
/// </summary>
public static class ActorPrefabs
{
    // Trigger parameters of the human animator: work poses and every attack animation below.
    public static readonly string[] Triggers = { "swing_hoe", "scything", "swing_hammer", "fishingrod_throw", "staff_fireball0", "staff_shield", "emote_point",
        "swing_longsword", "swing_mace", "swing_axe", "knife_stab", "spear_poke", "atgeir_attack", "battleaxe_attack", "bow_fire", "swing_torch", "unarmed_attack", "punch", "bite" };
    static List<GameObject> s_into;
    static readonly Dictionary<string, GameObject> s_made = new Dictionary<string, GameObject>();

    public static void Build(List<GameObject> into)
    {
        s_into = into; s_made.Clear();
        foreach (string fx in new[] { "vfx_player_death", "sfx_death_human", "vfx_creature_death", "sfx_dverger_greet", "sfx_dverger_idle", "vfx_ragdoll_remove" }) Root(fx, false, false);
        // name, type, blunt, slash, pierce, chop, fire, spirit, armor, attack animation, range
        var items = new List<(string, IT, float, float, float, float, float, float, float, string, float)> {
            ("SwordIron", IT.OneHandedWeapon, 0, 22, 0, 0, 0, 0, 0, "swing_longsword", 1.9f), ("MaceIron", IT.OneHandedWeapon, 22, 0, 0, 0, 0, 0, 0, "swing_mace", 1.8f),
            ("AxeIron", IT.OneHandedWeapon, 0, 18, 0, 30, 0, 0, 0, "swing_axe", 1.8f), ("KnifeChitin", IT.OneHandedWeapon, 0, 12, 6, 0, 0, 0, 0, "knife_stab", 1.4f),
            ("SpearElderbark", IT.OneHandedWeapon, 0, 0, 20, 0, 0, 0, 0, "spear_poke", 2.2f), ("AtgeirIron", IT.TwoHandedWeapon, 0, 0, 22, 0, 0, 0, 0, "atgeir_attack", 2.4f),
            ("Battleaxe", IT.TwoHandedWeapon, 0, 28, 0, 40, 0, 0, 0, "battleaxe_attack", 2.2f), ("BowHuntsman", IT.Bow, 0, 0, 14, 0, 0, 0, 0, "bow_fire", 30f),
            ("ArrowIron", IT.Ammo, 0, 0, 12, 0, 0, 0, 0, "", 0f), ("Torch", IT.Torch, 2, 0, 0, 0, 6, 0, 0, "swing_torch", 1.6f),
            ("Hammer", IT.Tool, 0, 0, 0, 0, 0, 0, 0, "swing_hammer", 1.5f), ("Cultivator", IT.Tool, 0, 0, 0, 0, 0, 0, 0, "swing_hoe", 1.5f),
            ("Scythe", IT.Tool, 0, 0, 0, 0, 0, 0, 0, "scything", 1.5f), ("FishingRod", IT.Tool, 0, 0, 0, 0, 0, 0, 0, "fishingrod_throw", 1.5f),
            ("StaffGreenRoots", IT.TwoHandedWeapon, 0, 0, 0, 0, 0, 16, 0, "staff_fireball0", 12f), ("StaffShield", IT.Tool, 0, 0, 0, 0, 0, 0, 0, "staff_shield", 1.5f),
            ("ShieldWood", IT.Shield, 0, 0, 0, 0, 0, 0, 4, "", 0f), ("HelmetIron", IT.Helmet, 0, 0, 0, 0, 0, 0, 12, "", 0f),
            ("ArmorIronChest", IT.Chest, 0, 0, 0, 0, 0, 0, 20, "", 0f), ("ArmorIronLegs", IT.Legs, 0, 0, 0, 0, 0, 0, 20, "", 0f),
            ("ArmorRootChest", IT.Chest, 0, 0, 0, 0, 0, 0, 10, "", 0f), ("ArmorRootLegs", IT.Legs, 0, 0, 0, 0, 0, 0, 10, "", 0f),
            ("ArmorLeatherChest", IT.Chest, 0, 0, 0, 0, 0, 0, 4, "", 0f), ("ArmorLeatherLegs", IT.Legs, 0, 0, 0, 0, 0, 0, 4, "", 0f),
            ("ArmorRagsChest", IT.Chest, 0, 0, 0, 0, 0, 0, 2, "", 0f), ("ArmorRagsLegs", IT.Legs, 0, 0, 0, 0, 0, 0, 2, "", 0f),
            ("ArmorTrollLeatherLegs", IT.Legs, 0, 0, 0, 0, 0, 0, 6, "", 0f), ("ArmorHarvester1", IT.Chest, 0, 0, 0, 0, 0, 0, 3, "", 0f),
            ("ArmorHarvester2", IT.Chest, 0, 0, 0, 0, 0, 0, 3, "", 0f),
            ("PlayerUnarmed", IT.OneHandedWeapon, 6, 0, 0, 0, 0, 0, 0, "unarmed_attack", 1.5f), ("draugr_axe", IT.OneHandedWeapon, 0, 14, 0, 0, 0, 0, 0, "swing_axe", 1.9f),
            ("bonemass_attack_punch", IT.OneHandedWeapon, 40, 0, 0, 0, 0, 0, 0, "punch", 3.5f), ("boar_base_attack", IT.OneHandedWeapon, 0, 6, 0, 0, 0, 0, 0, "bite", 1.2f) };
        foreach (int n in new[] { 1, 2, 4, 7, 10 }) { items.Add(("ArmorDress" + n, IT.Chest, 0, 0, 0, 0, 0, 0, 1, "", 0f)); items.Add(("ArmorTunic" + n, IT.Chest, 0, 0, 0, 0, 0, 0, 1, "", 0f)); }
        for (int n = 1; n <= 20; n++) items.Add(("Hair" + n, IT.Customization, 0, 0, 0, 0, 0, 0, 0, "", 0f));
        for (int n = 1; n <= 10; n++) items.Add(("Beard" + n, IT.Customization, 0, 0, 0, 0, 0, 0, 0, "", 0f));
        foreach (string m in new[] { "Coins", "Fish1", "Fish2", "Resin", "Entrails", "RawMeat", "TrophyDraugr", "TrophyBonemass", "Wood", "Stone" }) items.Add((m, IT.Material, 0, 0, 0, 0, 0, 0, 0, "", 0f));
        foreach (var i in items) Item(i.Item1, i.Item2, new HitData.DamageTypes { m_blunt = i.Item3, m_slash = i.Item4, m_pierce = i.Item5, m_chop = i.Item6, m_fire = i.Item7, m_spirit = i.Item8 }, i.Item9, i.Item10, i.Item11);

        Ragdoll("Player_ragdoll", 8f, false);
        Ragdoll("Draugr_ragdoll", 5f, true);
        GameObject player = Creature("Player", "Player", Character.Faction.Players, 100f, out Humanoid human, typeof(Player));
        Add<PlayerController>(player); Add<FootStep>(player);
        human.m_deathEffects = Effects("vfx_player_death", "sfx_death_human", "Player_ragdoll");
        player.GetComponent<VisEquipment>().m_isPlayer = true; player.GetComponent<VisEquipment>().m_playerComponent = (Player)human;
        human.m_hairItem = "Hair1";

        GameObject dverger = Creature("Dverger", "Dvergr", Character.Faction.Dverger, 60f, out human, typeof(Humanoid));
        human.m_defaultItems = new[] { s_made["KnifeChitin"] };
        MonsterAI ai = Ai(dverger, 6f, true);
        ai.m_idleSound = Effects("sfx_dverger_idle"); ai.m_idleSoundChance = 0.5f; ai.m_viewAngle = 160f;
        Add<NpcTalk>(dverger).m_randomGreetFX = Effects("sfx_dverger_greet");
        Drops(dverger, ("Coins", 2, 5));

        GameObject draugr = Creature("Draugr", "Draugr", Character.Faction.Undead, 60f, out human, typeof(Humanoid));
        human.m_defaultItems = new[] { s_made["draugr_axe"] }; human.m_deathEffects = Effects("vfx_creature_death", "Draugr_ragdoll");
        Ai(draugr, 5f, false).m_enableHuntPlayer = true;
        Drops(draugr, ("Entrails", 1, 2), ("TrophyDraugr", 0, 1));

        GameObject boar = Creature("Boar", "Boar", Character.Faction.AnimalsVeg, 20f, out human, typeof(Humanoid));
        human.m_tamed = true; human.m_defaultItems = new[] { s_made["boar_base_attack"] }; human.m_radius = 0.5f;
        Ai(boar, 4f, false);
        Drops(boar, ("RawMeat", 1, 2));

        GameObject gull = Creature("Seagal", "Seagull", Character.Faction.AnimalsVeg, 5f, out human, typeof(Humanoid));
        Add<AnimalAI>(gull).m_randomMoveRange = 10f;

        GameObject boss = Creature("Bonemass", "Bonemass", Character.Faction.Boss, 5000f, out human, typeof(Humanoid));
        human.m_boss = true; human.m_defeatSetGlobalKey = "defeated_bonemass"; human.m_radius = 1.5f; human.m_runSpeed = 3f; human.m_canSwim = false;
        human.m_defaultItems = new[] { s_made["bonemass_attack_punch"] }; human.m_deathEffects = Effects("vfx_creature_death");
        ai = Ai(boss, 3f, false); ai.m_viewRange = 40f; ai.m_hearRange = 30f;
        Drops(boss, ("TrophyBonemass", 1, 1));

        GameObject ward = Root("dverger_guardstone", true, true);
        PrivateArea area = Add<PrivateArea>(ward); area.m_name = "Dvergr guardstone"; area.m_ownerFaction = Character.Faction.Dverger; area.m_radius = 10f;
        Add<EffectArea>(ward).m_type = EffectArea.Type.PlayerBase;
        SphereCollider sphere = Add<SphereCollider>(ward); sphere.radius = 10f; sphere.isTrigger = true;
        Add<WearNTear>(ward).m_health = 1000f; Add<Piece>(ward).m_name = "Dvergr guardstone";

        GameObject bench = Root("piece_workbench", true, true);
        Piece piece = Add<Piece>(bench); piece.m_name = "Workbench"; piece.m_creator = -1;
        Add<WearNTear>(bench).m_health = 400f; Box(bench, new Vector3(1.5f, 1f, 1f), "piece");
        GameObject baseArea = new GameObject("PlayerBase"); baseArea.transform.SetParent(bench.transform, false);
        Add<EffectArea>(baseArea).m_type = EffectArea.Type.PlayerBase;
        sphere = Add<SphereCollider>(baseArea); sphere.radius = 20f; sphere.isTrigger = true;

        GameObject wall = Root("wood_wall", true, true);
        Add<Piece>(wall).m_name = "Wood wall"; Add<WearNTear>(wall).m_health = 200f; Box(wall, new Vector3(2f, 2f, 0.2f), "piece");
        GameObject chest = Root("piece_chest_wood", true, true);
        Add<Piece>(chest).m_name = "Chest"; Add<Container>(chest); Add<WearNTear>(chest).m_health = 100f; Box(chest, new Vector3(1f, 0.8f, 0.6f), "piece");
        GameObject rock = Root("Rock_3", true, true);
        Add<Destructible>(rock).m_health = 50f; Box(rock, new Vector3(3f, 2f, 3f), "static_solid");
        GameObject crate = Root("supply_crate", true, true);
        Add<Container>(crate).m_name = "Crate"; Add<Destructible>(crate).m_health = 30f; Box(crate, new Vector3(0.8f, 0.8f, 0.8f), "piece");
    }

    public static T Add<T>(GameObject go) where T : Component => go.AddComponent<T>();
    // An asset root (never wakes), listed for the scene catalogue; with a ZNetView when networked.
    public static GameObject Root(string name, bool net, bool persistent)
    {
        GameObject go = new GameObject(name);
        Engine.MarkAsset(go);
        if (net) { ZNetView view = go.AddComponent<ZNetView>(); view.m_persistent = persistent; view.m_type = ZDO.ObjectType.Solid; }
        s_into.Add(go); s_made[name] = go;
        return go;
    }
    static void Box(GameObject go, Vector3 size, string layer)
    {
        BoxCollider box = Add<BoxCollider>(go); box.size = size; box.center = new Vector3(0f, size.y * 0.5f, 0f);
        go.layer = LayerMask.NameToLayer(layer);
    }
    public static EffectList Effects(params string[] names)
    {
        List<EffectList.EffectData> list = new List<EffectList.EffectData>();
        foreach (string n in names) if (s_made.TryGetValue(n, out GameObject p)) list.Add(new EffectList.EffectData { m_prefab = p });
        return new EffectList { m_effectPrefabs = list.ToArray() };
    }
    static void Item(string name, IT type, HitData.DamageTypes damage, float armor, string animation, float range)
    {
        GameObject go = Root(name, true, true);
        go.layer = LayerMask.NameToLayer("item");
        ItemDrop.ItemData.SharedData s = Add<ItemDrop>(go).m_itemData.m_shared;
        s.m_name = name; s.m_itemType = type; s.m_damages = damage; s.m_armor = armor;
        s.m_maxStackSize = type == IT.Ammo || type == IT.Material ? 100 : 1;
        if (type == IT.Ammo || type == IT.Bow) s.m_ammoType = "arrow";
        s.m_attack = new Attack { m_attackAnimation = animation, m_attackRange = range, m_attackType = type == IT.Bow ? Attack.AttackType.Projectile : Attack.AttackType.Horizontal };
        s.m_secondaryAttack = new Attack { m_attackAnimation = animation, m_attackRange = range, m_attackType = s.m_attack.m_attackType, m_damageMultiplier = 1.5f };
        s.m_aiAttackRange = type == IT.Bow ? 25f : Mathf.Max(1f, range - 0.3f);
        if (type == IT.Chest || type == IT.Legs || type == IT.Helmet) s.m_armorMaterial = new Material(Shader.Find("Custom/Player")) { name = name + "_mat" };
    }
    static void Ragdoll(string name, float ttl, bool drops)
    {
        GameObject go = Root(name, true, false);
        global::Ragdoll r = Add<global::Ragdoll>(go); r.m_ttl = ttl; r.m_dropItems = drops; r.m_removeEffect = Effects("vfx_ragdoll_remove");
        Add<VisEquipment>(go);
    }
    // A walking character: network view, body collider, animation with its animator, visible equipment.
    static GameObject Creature(string name, string display, Character.Faction faction, float health, out Humanoid human, Type type)
    {
        GameObject go = Root(name, true, true);
        go.layer = LayerMask.NameToLayer("character");
        human = (Humanoid)go.AddComponent(type);
        human.m_name = display; human.m_faction = faction; human.m_health = health;
        human.m_unarmedWeapon = s_made["PlayerUnarmed"].GetComponent<ItemDrop>();
        if (faction == Character.Faction.Players) { human.m_walkSpeed = 1.6f; human.m_runSpeed = 6f; }
        CapsuleCollider body = Add<CapsuleCollider>(go); body.radius = human.m_radius; body.height = 1.85f; body.center = new Vector3(0f, 0.92f, 0f);
        Add<ZSyncTransform>(go); Add<ZSyncAnimation>(go);
        VisEquipment vis = Add<VisEquipment>(go);
        GameObject visual = new GameObject("Visual"); visual.transform.SetParent(go.transform, false);
        Animator animator = Add<Animator>(visual);
        List<AnimatorControllerParameter> ps = new List<AnimatorControllerParameter>();
        foreach (string t in Triggers) ps.Add(new AnimatorControllerParameter { name = t, type = AnimatorControllerParameterType.Trigger });
        animator.parameters = ps.ToArray(); animator.layers = new List<string> { "Base Layer", "upperbody" };
        GameObject male = new GameObject("body_male"), female = new GameObject("body_female");
        male.transform.SetParent(visual.transform, false); female.transform.SetParent(visual.transform, false);
        vis.m_models = new[] { male, female };
        return go;
    }
    static MonsterAI Ai(GameObject go, float wander, bool aggravatable)
    {
        MonsterAI ai = Add<MonsterAI>(go);
        ai.m_randomMoveRange = wander; ai.m_aggravatable = aggravatable; ai.m_maxChaseDistance = 40f; ai.m_consumeItems = new List<ItemDrop>();
        return ai;
    }
    static void Drops(GameObject go, params (string, int, int)[] drops)
    {
        CharacterDrop cd = Add<CharacterDrop>(go);
        foreach (var d in drops) cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_made[d.Item1], m_amountMin = d.Item2, m_amountMax = d.Item3, m_levelMultiplier = false });
    }
}
