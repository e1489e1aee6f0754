/*
 * Loads the four JSON configuration files from one directory and checks every field before
 * returning them as an NpcConfiguration. Read deserializes each root strictly. LoadDirectory then
 * validates professions first, because the set of profession IDs it builds is what dialogue pools
 * and settlement residents must reference. Every check goes through Require, so loading stops at
 * the first violation. The InvalidDataException it throws names the file, a path such as
 * Professions[2].Activity.Radius, and the rule that was broken. The serializable classes mirror
 * the JSON shape, and their field initializers supply the values used when a property is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace WelroNor.PrimeSwampNPCs;

[Serializable]
public sealed class ProfessionFile
{
    public NpcDefinition[] Professions;
}

[Serializable]
public sealed class NpcDefinition
{
    public string Id;
    public string DisplayName;
    /// <summary>
    /// A value of -1 permits either model; the loader then demands outfits for both model 0 and
    /// model 1.
    /// </summary>
    public int Gender = -1;
    public float Health = 50f;
    public float WanderRadius = 6f;
    public float BaseArmor;
    public bool PartialArmor;
    public float HelmetChance = 1f;
    public bool TorchEligible;
    public bool Work;
    public float DefenseRadius = 14f;
    public float ThreatRadius = 6f;
    public float RetreatHealthFraction = 0.25f;
    public float FemaleChance = 0.5f;
    /// <summary>
    /// The loader accepts -1 through 1 inclusive, so the default of -1 passes.
    /// </summary>
    public float CosmeticHelmetChance = -1f;
    public string[] MaleChest;
    public string[] FemaleChest;
    public string[] Legs;
    public string[] MaleHelmets;
    public string[] FemaleHelmets;
    public string[] CombatWeapons;
    public string[] Shields;
    public string[] PeaceItems;
    public LootRule[] Drops;
    public OutfitDefinition[] Outfits;
    public CivilianActivity Activity;
}

[Serializable]
public sealed class OutfitDefinition
{
    public int Gender;
    public string Chest;
    public string Legs;
    public float Weight = 1f;
}

[Serializable]
public sealed class CivilianActivity
{
    public string Mode;
    public bool Enabled = true;
    public float Radius = 12f;
    public float MinimumTravelDistance = 3f;
    public float WalkTimeoutSeconds = 16f;
    public float IdleMinimumSeconds = 3f;
    public float IdleMaximumSeconds = 10f;
    public float WorkMinimumSeconds = 3f;
    public float WorkMaximumSeconds = 10f;
    public float WorkChance = 0.6f;
    public float MaximumWaterDepth = 0.25f;
    public float ShoreChance = 0.7f;
    public float ShoreSearchDistance = 6f;
}

[Serializable]
public sealed class LootRule
{
    public string Prefab;
    public int Min;
    public int Max;
    public float Chance = 1f;
}

[Serializable]
public sealed class AppearanceFile
{
    public Rgb[] Skin;
    public Rgb[] Hair;
    public string[] MaleHair;
    public string[] FemaleHair;
    public string[] Beards;
}

[Serializable]
public sealed class Rgb { public float R, G, B; }

[Serializable]
public sealed class AppearanceRecord
{
    public int Gender;
    public int Skin;
    public int HairColor;
    public string Hair;
    public string Beard;
    public string Weapon;
    public string Shield;
    public string Peace;
    public string[] Armor;
    public string[] ProtectionItems;
    public float CombatArmor = -1f;
}

[Serializable]
public sealed class DialogueFile
{
    public string Source;
    public DialoguePool[] Pools;
}

[Serializable]
public sealed class DialoguePool
{
    public string Id;
    public DialogueLine[] Lines;
}

[Serializable]
public sealed class DialogueLine
{
    public string Text;
    public string Condition;
}

[Serializable]
public sealed class SettlementFile
{
    public SettlementRule[] Locations;
}

[Serializable]
public sealed class SettlementRule
{
    public string Location;
    public float Radius = 10f;
    public float ProtectionRadius = 9f;
    public int MinPopulation = 1;
    public int MaxPopulation = 2;
    /// <summary>
    /// Defaults to an empty array, so omitting the property passes the Strings check. An explicit
    /// JSON null fails it.
    /// </summary>
    public string[] ProtectedPrefabs = Array.Empty<string>();
    public ResidentRule[] Residents;
}

[Serializable]
public sealed class ResidentRule
{
    public string Prefab;
    public bool Balanced;
    public int Min = 1;
    public int Max = 1;
    public float Weight = 1f;
}

internal static class NpcConfigurationLoader
{
    /// <summary>
    /// Together with the count check and the uniqueness check, this list makes each of these nine
    /// IDs appear exactly once.
    /// </summary>
    private static readonly string[] ExpectedIds =
    {
        "PrimeFarmer", "PrimeSwimmer", "PrimeDruid", "PrimeWitch",
        "PrimeFisherman", "PrimeWarrior", "PrimePriest",
        "PrimeCommoner", "PrimeSculptor"
    };

    internal static NpcConfiguration LoadDirectory(string directory)
    {
        string professionsPath = Path.Combine(directory, "professions.json");
        string appearancePath = Path.Combine(directory, "appearance.json");
        string dialoguePath = Path.Combine(directory, "dialogue.json");
        string settlementsPath = Path.Combine(directory, "settlements.json");
        // All four files are read and parsed before any validation, so a broken later file fails
        // even if professions are valid.
        NpcConfiguration configuration = new()
        {
            Professions = Read<ProfessionFile>(professionsPath),
            Appearance = Read<AppearanceFile>(appearancePath),
            Dialogue = Read<DialogueFile>(dialoguePath),
            Settlements = Read<SettlementFile>(settlementsPath)
        };
        // Ordinal set of validated profession IDs. Dialogue pools and settlement residents are
        // later checked against it.
        HashSet<string> ids = new(StringComparer.Ordinal);
        var professions = Array(configuration.Professions.Professions,
            professionsPath, "Professions", true);
        Require(professions.Length == ExpectedIds.Length, professionsPath,
            "Professions", "must contain all nine professions");
        for (int i = 0; i < professions.Length; i++)
        {
            var profession = professions[i];
            string path = "Professions[" + i + "]";
            Text(profession.Id, professionsPath, path + ".Id");
            Text(profession.DisplayName, professionsPath,
                path + ".DisplayName");
            // System.Array is qualified because the private Array<T> method hides that type name
            // inside this class.
            Require(
                System.Array.IndexOf(ExpectedIds, profession.Id) >= 0 &&
                ids.Add(profession.Id), professionsPath, path + ".Id",
                "must be a unique supported Prime NPC ID");
            Require(profession.Gender >= -1 && profession.Gender <= 1,
                professionsPath, path + ".Gender", "must be -1, 0 or 1");
            // Health uses an exclusive lower bound: 0 fails, while any positive finite value
            // passes.
            Number(profession.Health, 0f, float.MaxValue, professionsPath,
                path + ".Health", false);
            Number(profession.WanderRadius, 0f, float.MaxValue, professionsPath,
                path + ".WanderRadius", true);
            Number(profession.HelmetChance, 0f, 1f, professionsPath,
                path + ".HelmetChance", true);
            Number(profession.FemaleChance, 0f, 1f, professionsPath,
                path + ".FemaleChance", true);
            Number(profession.CosmeticHelmetChance, -1f, 1f, professionsPath,
                path + ".CosmeticHelmetChance", true);
            // PrimeFarmer always passes. Any other ID passes when it is neither civilian-supported
            // nor final according to NpcFinalPolicy, or when it has an Activity.
            Require(
                profession.Id == "PrimeFarmer" ||
                (!NpcCivilianPolicy.Supported(profession.Id) &&
                    !NpcFinalPolicy.Final(profession.Id)) ||
                profession.Activity != null, professionsPath, path + ".Activity",
                "required civilian activity settings are missing or null");
            if (profession.Activity != null)
            {
                var activity = profession.Activity;
                string activityPath = path + ".Activity";
                // Each ID accepts one mode only. PrimeFarmer has none in ValidMode, so a Farmer
                // with an Activity block always fails here.
                Require(NpcCivilianPolicy.ValidMode(
                    profession.Id, activity.Mode), professionsPath,
                    activityPath + ".Mode",
                    "mode must match the civilian profession; Farmer keeps its existing cfg routine");
                // The additional civilians are Witch, Druid, Priest and Sculptor. Observe, used by
                // the Druid, requires an empty peace list. The other modes need a nonempty list in
                // which every item yields a work trigger; Ritual, for example, accepts only
                // StaffGreenRoots.
                if (NpcCivilianPolicy.Additional(profession.Id))
                {
                    if (activity.Mode == "Observe")
                    {
                        Require(profession.PeaceItems != null &&
                            profession.PeaceItems.Length == 0, professionsPath,
                            activityPath,
                            "observers retain their configured combat item while peaceful");
                    }
                    else
                    {
                        Require(profession.PeaceItems != null &&
                            profession.PeaceItems.Length > 0 &&
                            System.Array.TrueForAll(profession.PeaceItems,
                                tool => NpcCivilianPolicy.WorkTrigger(
                                    activity.Mode, tool) != ""),
                            professionsPath, activityPath,
                            "activity requires its verified decorative tool");
                    }
                }
                Number(activity.Radius, 3f, 30f, professionsPath,
                    activityPath + ".Radius", true);
                // The upper bound is the Radius validated just above, so with Radius 12 a travel
                // distance of 15 fails. The check order matters.
                Number(activity.MinimumTravelDistance, 1f, activity.Radius,
                    professionsPath,
                    activityPath + ".MinimumTravelDistance", true);
                Number(activity.WalkTimeoutSeconds, 4f, 60f, professionsPath,
                    activityPath + ".WalkTimeoutSeconds", true);
                Number(activity.IdleMinimumSeconds, 1f, 60f, professionsPath,
                    activityPath + ".IdleMinimumSeconds", true);
                // The maximum is bounded below by the minimum checked above: a minimum of 5 with a
                // maximum of 3 fails. Work times follow the same rule.
                Number(activity.IdleMaximumSeconds,
                    activity.IdleMinimumSeconds, 60f, professionsPath,
                    activityPath + ".IdleMaximumSeconds", true);
                Number(activity.WorkMinimumSeconds, 1f, 60f,
                    professionsPath,
                    activityPath + ".WorkMinimumSeconds", true);
                Number(activity.WorkMaximumSeconds,
                    activity.WorkMinimumSeconds, 60f, professionsPath,
                    activityPath + ".WorkMaximumSeconds", true);
                Number(activity.WorkChance, 0f, 1f, professionsPath,
                    activityPath + ".WorkChance", true);
                // PrimeSwimmer may use water up to 2.5 deep; every other profession is capped at
                // 0.4.
                Number(activity.MaximumWaterDepth, 0f,
                    profession.Id == "PrimeSwimmer" ? 2.5f : 0.4f,
                    professionsPath,
                    activityPath + ".MaximumWaterDepth", true);
                Number(activity.ShoreChance, 0f, 1f, professionsPath,
                    activityPath + ".ShoreChance", true);
                Number(activity.ShoreSearchDistance, 2f, 12f,
                    professionsPath,
                    activityPath + ".ShoreSearchDistance", true);
            }
            // These swimmer checks run before the generic Strings checks below. A missing array on
            // a swimmer therefore reports this message rather than the generic one.
            if (profession.Id == "PrimeSwimmer")
            {
                Require(profession.CombatWeapons != null &&
                    profession.CombatWeapons.Length == 0 &&
                    profession.PeaceItems != null &&
                    profession.PeaceItems.Length == 0 &&
                    profession.Shields != null &&
                    profession.Shields.Length == 0 &&
                    profession.Drops != null &&
                    profession.Drops.Length == 0 &&
                    profession.MaleHelmets != null &&
                    profession.MaleHelmets.Length == 0 &&
                    profession.FemaleHelmets != null &&
                    profession.FemaleHelmets.Length == 0 &&
                    profession.MaleChest != null &&
                    profession.MaleChest.Length == 0 &&
                    profession.FemaleChest != null &&
                    profession.FemaleChest.Length == 0 &&
                    profession.Legs != null && profession.Legs.Length == 0 &&
                    profession.BaseArmor == 0f && !profession.TorchEligible,
                    professionsPath, path,
                    "Swimmers must have no weapons/tools/helmets/shields/torch or loot");
                // WorkChance must be exactly 0, not merely small.
                Require(profession.Activity.Radius <= 4f &&
                    profession.Activity.WorkChance == 0f,
                    professionsPath, path,
                    "bath radius must be at most 4m with native water/rest idle only");
            }
            Number(profession.BaseArmor, 0f, float.MaxValue,
                professionsPath, path + ".BaseArmor", true);
            // DefenseRadius is checked first because ThreatRadius is then bounded by it: with
            // DefenseRadius 14, a ThreatRadius of 15 fails.
            Number(profession.DefenseRadius, 1f, 100f, professionsPath,
                path + ".DefenseRadius", true);
            Number(profession.ThreatRadius, 0f, profession.DefenseRadius,
                professionsPath, path + ".ThreatRadius", true);
            Number(profession.RetreatHealthFraction, 0f, 1f,
                professionsPath, path + ".RetreatHealthFraction", true);
            // Strings requires only a non-null array with non-null entries. Empty arrays and empty
            // strings pass.
            Strings(profession.MaleChest, professionsPath,
                path + ".MaleChest");
            Strings(profession.FemaleChest, professionsPath,
                path + ".FemaleChest");
            Strings(profession.Legs, professionsPath, path + ".Legs");
            Strings(profession.MaleHelmets, professionsPath,
                path + ".MaleHelmets");
            Strings(profession.FemaleHelmets, professionsPath,
                path + ".FemaleHelmets");
            Strings(profession.CombatWeapons, professionsPath,
                path + ".CombatWeapons");
            Strings(profession.Shields, professionsPath,
                path + ".Shields");
            Strings(profession.PeaceItems, professionsPath,
                path + ".PeaceItems");
            // Drops may be empty. Each drop needs a prefab name, 0 <= Min <= Max, and a chance in
            // 0..1.
            var drops = Array(profession.Drops, professionsPath,
                path + ".Drops");
            for (int dropIndex = 0; dropIndex < drops.Length; dropIndex++)
            {
                string dropPath = path + ".Drops[" + dropIndex + "]";
                var drop = drops[dropIndex];
                Text(drop.Prefab, professionsPath, dropPath + ".Prefab");
                Require(drop.Min >= 0 && drop.Max >= drop.Min,
                    professionsPath, dropPath, "requires 0 <= Min <= Max");
                Number(drop.Chance, 0f, 1f, professionsPath,
                    dropPath + ".Chance", true);
            }
            // Outfits must be nonempty, and NpcOutfitPolicy must accept each one for this
            // profession.
            var professionOutfits = Array(profession.Outfits,
                professionsPath, path + ".Outfits", true);
            for (int outfitIndex = 0; outfitIndex < professionOutfits.Length;
                outfitIndex++)
            {
                Require(NpcOutfitPolicy.Compatible(
                    professionOutfits[outfitIndex], profession.Id),
                    professionsPath, path + ".Outfits[" + outfitIndex + "]",
                    "incompatible profession/model/clothing combination; male tunics require trousers");
            }
            // Gender -1 needs outfits for models 0 and 1. Gender 1 needs only model 1, so an
            // outfit list holding only model 0 fails.
            for (int gender = 0; gender < 2; gender++)
            {
                if (profession.Gender < 0 || profession.Gender == gender)
                {
                    Require(System.Array.Exists(professionOutfits,
                        o => o.Gender == gender), professionsPath,
                        path + ".Outfits",
                        "missing a compatible outfit for model " + gender);
                }
            }
        }
        // Colour components must lie in 0..1 inclusive. Both colour lists and all three name lists
        // must be nonempty.
        Colors(configuration.Appearance.Skin, appearancePath, "Skin");
        Colors(configuration.Appearance.Hair, appearancePath, "Hair");
        Strings(configuration.Appearance.MaleHair, appearancePath, "MaleHair",
            true);
        Strings(configuration.Appearance.FemaleHair, appearancePath,
            "FemaleHair", true);
        Strings(configuration.Appearance.Beards, appearancePath, "Beards",
            true);
        var pools = Array(configuration.Dialogue.Pools, dialoguePath,
            "Pools", true);
        HashSet<string> dialogueOwners = new(StringComparer.Ordinal);
        for (int p = 0; p < pools.Length; p++)
        {
            var pool = pools[p];
            string path = "Pools[" + p + "]";
            // A pool's Id must name a profession validated above, and only once.
            Require(pool.Id != null && ids.Contains(pool.Id) &&
                dialogueOwners.Add(pool.Id), dialoguePath, path + ".Id",
                "must reference a unique configured profession");
            var lines = Array(pool.Lines, dialoguePath, path + ".Lines", true);
            // Every pool holds exactly 15 lines, no more and no fewer.
            Require(lines.Length == 15, dialoguePath, path + ".Lines",
                "must contain 15 dialogue lines");
            HashSet<string> lineTexts = new(StringComparer.Ordinal);
            for (int l = 0; l < lines.Length; l++)
            {
                Text(lines[l].Text, dialoguePath,
                    path + ".Lines[" + l + "].Text");
                // Duplicate text is compared ordinally, so lines differing only in case count as
                // distinct.
                Require(lineTexts.Add(lines[l].Text), dialoguePath,
                    path + ".Lines[" + l + "].Text",
                    "must be unique within the profession");
                string condition = lines[l].Condition;
                Require(condition == "Any" ||
                    condition == "BeforeBonemass" ||
                    condition == "AfterBonemass", dialoguePath,
                    path + ".Lines[" + l + "].Condition",
                    "must be Any, BeforeBonemass or AfterBonemass");
            }
        }
        // Containment and uniqueness were checked above, so SetEquals here means exactly one pool
        // per profession: nine pools in all.
        Require(dialogueOwners.SetEquals(ids), dialoguePath, "Pools",
            "must provide a dialogue pool for every profession");
        var locations = Array(configuration.Settlements.Locations,
            settlementsPath, "Locations", true);
        HashSet<string> settlementLocations = new(StringComparer.Ordinal);
        for (int l = 0; l < locations.Length; l++)
        {
            var location = locations[l];
            string path = "Locations[" + l + "]";
            Text(location.Location, settlementsPath, path + ".Location");
            // Location names must be unique across the file.
            Require(settlementLocations.Add(location.Location),
                settlementsPath, path + ".Location", "must be unique");
            // Radius uses an exclusive lower bound, so it must be positive. ProtectionRadius may
            // be 0.
            Number(location.Radius, 0f, float.MaxValue, settlementsPath,
                path + ".Radius", false);
            Number(location.ProtectionRadius, 0f, float.MaxValue,
                settlementsPath, path + ".ProtectionRadius", true);
            // Requires 1 <= MinPopulation <= MaxPopulation <= 16.
            Require(location.MinPopulation >= 1 &&
                location.MaxPopulation >= location.MinPopulation &&
                location.MaxPopulation <= 16, settlementsPath, path,
                "invalid total population cap");
            Strings(location.ProtectedPrefabs, settlementsPath,
                path + ".ProtectedPrefabs");
            var residents = Array(location.Residents, settlementsPath,
                path + ".Residents", true);
            HashSet<string> residentIds = new(StringComparer.Ordinal);
            for (int r = 0; r < residents.Length; r++)
            {
                var resident = residents[r];
                string residentPath = path + ".Residents[" + r + "]";
                // The same profession may appear at several locations, but only once within a
                // location.
                Require(resident.Prefab != null && ids.Contains(resident.Prefab) &&
                    residentIds.Add(resident.Prefab), settlementsPath,
                    residentPath + ".Prefab",
                    "must reference a unique configured profession at this location");
                // Location eligibility is delegated to these policies, and a false result fails
                // with the message shown.
                Require(NpcFinalPolicy.BathLocation(
                    location.Location, resident.Prefab), settlementsPath,
                    residentPath,
                    "Swimmers are eligible only at PrimeSwampWell1");
                Require(NpcProfessionPolicy.SculptorLocation(
                    location.Location, resident.Prefab), settlementsPath,
                    residentPath,
                    "Sculptor is eligible only at PrimeSwampStatue1");
                // The Sculptor slot must have both Min and Max equal to 1.
                Require(resident.Prefab != "PrimeSculptor" ||
                    (resident.Min == 1 && resident.Max == 1),
                    settlementsPath, residentPath,
                    "Sculptor requires a singleton resident slot");
                // Max must be at least 1, so a zero-capacity slot is rejected. Max is capped by
                // the location's MaxPopulation, not its MinPopulation.
                Require(resident.Min >= 0 && resident.Max >= resident.Min &&
                    resident.Max >= 1 && resident.Max <= location.MaxPopulation,
                    settlementsPath, residentPath,
                    "requires 0 <= Min <= Max within total cap");
                // Weight must be above 0 and at most 100.
                Number(resident.Weight, 0f, 100f, settlementsPath,
                    residentPath + ".Weight", false);
            }
            // The label passed here joins the file path and the location path, to give any report
            // its context.
            PopulationPolicy.Validate(location,
                settlementsPath + ": " + path);
        }
        // The configuration is returned only after all four files have passed every check.
        return configuration;
    }

    /// <summary>
    /// Any read or parse failure is rethrown as InvalidDataException carrying the path and the
    /// inner exception. Other exception types pass through unchanged.
    /// </summary>
    private static T Read<T>(string path) where T : class
    {
        T value;
        try
        {
            // TypeNameHandling.None ignores embedded type names. MissingMemberHandling.Error fails
            // on any unknown property. CheckAdditionalContent fails on trailing content after the
            // root. Nesting is capped at depth 64.
            value = JsonConvert.DeserializeObject<T>(
                File.ReadAllText(path), new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.None,
                    MissingMemberHandling = MissingMemberHandling.Error,
                    CheckAdditionalContent = true,
                    MaxDepth = 64
                });
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(path +
                ": invalid JSON or incompatible configuration: " +
                exception.Message, exception);
        }
        catch (IOException exception)
        {
            // IOException also covers a missing file or directory.
            throw new InvalidDataException(path +
                ": unable to read configuration: " + exception.Message,
                exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new InvalidDataException(path +
                ": unable to read configuration: " + exception.Message,
                exception);
        }
        // A file whose whole content is the JSON literal null deserializes to null, which is
        // rejected here.
        if (value == null)
        {
            throw new InvalidDataException(path +
                ": root must be a JSON object, not null.");
        }
        return value;
    }

    /// <summary>
    /// Returns the same array after checking it. Callers use the result to loop without further
    /// null checks.
    /// </summary>
    private static T[] Array<T>(T[] values, string file, string path,
        bool nonempty = false) where T : class
    {
        // Require throws on failure, so Length and the elements are never read when the array is
        // null.
        Require(values != null, file, path, "required array is missing or null");
        Require(!nonempty || values.Length > 0, file, path,
            "must not be empty");
        for (int i = 0; i < values.Length; i++)
        {
            Require(values[i] != null, file, path + "[" + i + "]",
                "must not be null");
        }
        return values;
    }

    /// <summary>
    /// The returned array is discarded; this form only runs the null and emptiness checks.
    /// </summary>
    private static void Strings(string[] values, string file, string path,
        bool nonempty = false) => Array(values, file, path, nonempty);

    private static void Colors(Rgb[] values, string file, string path)
    {
        var colors = Array(values, file, path, true);
        for (int i = 0; i < colors.Length; i++)
        {
            Number(colors[i].R, 0f, 1f, file, path + "[" + i + "].R", true);
            Number(colors[i].G, 0f, 1f, file, path + "[" + i + "].G", true);
            Number(colors[i].B, 0f, 1f, file, path + "[" + i + "].B", true);
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only strings all fail.
    /// </summary>
    private static void Text(string value, string file, string path) =>
        Require(!string.IsNullOrWhiteSpace(value), file, path,
            "must be a nonempty string");

    private static void Number(float value, float min, float max,
        string file, string path, bool inclusive = true)
    {
        // The inclusive flag affects only the lower bound; the upper bound is always inclusive.
        // NaN and infinities fail whatever the bounds are.
        bool lower = inclusive ? value >= min : value > min;
        Require(!float.IsNaN(value) && !float.IsInfinity(value) &&
            lower && value <= max, file, path,
            "must be finite and within the permitted range");
    }

    private static void Require(bool condition, string file, string path,
        string message)
    {
        if (!condition)
        {
            throw new InvalidDataException(file + ": " + path + " " +
                message + ".");
        }
    }
}

/// <summary>
/// Holds the four parsed roots, exactly as deserialized.
/// </summary>
internal sealed class NpcConfiguration
{
    internal ProfessionFile Professions;
    internal AppearanceFile Appearance;
    internal DialogueFile Dialogue;
    internal SettlementFile Settlements;
}
