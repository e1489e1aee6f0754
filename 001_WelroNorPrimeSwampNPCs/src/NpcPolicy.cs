/*
 * Deterministic rules for settlers built on a small xorshift random stream that callers thread
 * through by ref, so the same seed always yields the same torch choice, gender, speech line and
 * outfit. CreateAppearance draws skin, hair, weapons, peace item, protective armor and visible
 * outfit in a fixed order from that stream, then checks the result with NpcOutfitPolicy.
 */
using System;
using System.Collections.Generic;

namespace WelroNor.PrimeSwampNPCs;

internal static class NpcPolicy {
    /// <summary>
    /// This is xorshift32 with shifts 13, 17 and 5. A zero state would stay zero forever, so it is
    /// first replaced by a fixed nonzero constant.
    /// </summary>
    internal static uint Next(ref uint state) { if (state==0) state=0x9E3779B9; state^=state<<13; state^=state>>17; state^=state<<5; return state; }
    /// <summary>
    /// Dividing by 2^32 maps the 32-bit output into [0, 1).
    /// </summary>
    internal static double Unit(ref uint state) => Next(ref state)/4294967296.0;
    /// <summary>
    /// The result lies in 0..count-1, and a count of 0 or less returns 0 without advancing the
    /// stream.
    /// </summary>
    internal static int Pick(ref uint state, int count) => count>0 ? (int)(Unit(ref state)*count) : 0;
    /// <summary>
    /// A null or empty array returns "" without drawing, so the draws that follow shift.
    /// </summary>
    internal static string Pick(ref uint state, string[] values) => values==null || values.Length==0 ? "" : values[Pick(ref state,values.Length)];
    /// <summary>
    /// The stream is derived from identity alone and its first four outputs are discarded, so the
    /// same identity always gets the same answer. Chance is clamped to [0, 1].
    /// </summary>
    internal static bool Torch(uint identity,float chance,bool night,bool combat,bool eligible){ uint state=unchecked(identity^0x715C4A3D); for(int i=0;i<4;i++) Next(ref state); return eligible && night && !combat && Unit(ref state)<Math.Max(0f,Math.Min(1f,chance)); }
    /// <summary>
    /// A negative request picks 0 or 1 at random, and any other value keeps its parity, so 3 gives
    /// 1.
    /// </summary>
    internal static int Gender(int requested, ref uint seed) => requested < 0 ? Pick(ref seed, 2) : requested % 2;
    internal static bool LineAllowed(string condition, bool bonemass) => condition == "Any" || condition == (bonemass ? "AfterBonemass" : "BeforeBonemass");
    internal static bool ShouldRespawn(bool zdoExists, long due, long now){ return !zdoExists && due > 0 && now >= due; }
    /// <summary>
    /// Scanning starts at a random index and wraps, skipping the previously spoken text and lines
    /// whose condition fails. After danger, a second pass accepts any line. Null means nothing
    /// qualified, which also covers an empty array.
    /// </summary>
    internal static string ChooseSpeech(DialogueLine[] lines,string last,bool bonemass,bool afterDanger,ref uint random){
        int start=Pick(ref random,lines.Length);
        for(int pass=0;pass<(afterDanger?2:1);pass++)
            for(int i=0;i<lines.Length;i++){
                DialogueLine line=lines[(start+i)%lines.Length];
                if(line.Text==last || !LineAllowed(line.Condition,bonemass)) continue;
                // Right after danger the first pass only accepts lines about the undead.
                if(!afterDanger || pass!=0 || line.Text.IndexOf("Draugr",StringComparison.OrdinalIgnoreCase)>=0 || line.Text.IndexOf("undead",StringComparison.OrdinalIgnoreCase)>=0) return line.Text;
            }
        return null;
    }
    /// <summary>
    /// Changing the order or number of draws here changes the appearance of every settler generated
    /// from the same seed. Gender 0 takes the male palettes.
    /// </summary>
    internal static AppearanceRecord CreateAppearance(NpcDefinition definition,AppearanceFile palettes,int requestedGender,ref uint random,float cultivatorChance=0.5f,float farmerFemaleChance=0.5f){
        // Additional civilians with a fixed gender in their definition override the request.
        if(NpcCivilianPolicy.Additional(definition.Id) && definition.Gender>=0) requestedGender=definition.Gender;
        int gender=NpcCivilianPolicy.Supported(definition.Id) || NpcFinalPolicy.Final(definition.Id)
            ? NpcFarmerPolicy.Gender(requestedGender,ref random,definition.Id=="PrimeFarmer"?farmerFemaleChance:definition.FemaleChance)
            : Gender(requestedGender,ref random);
        AppearanceRecord record=new AppearanceRecord{Gender=gender,Skin=Pick(ref random,palettes.Skin.Length),HairColor=Pick(ref random,palettes.Hair.Length)};
        record.Hair=Pick(ref random,gender==0?palettes.MaleHair:palettes.FemaleHair);
        record.Beard=gender==0?Pick(ref random,palettes.Beards):"";
        record.Weapon=Pick(ref random,definition.CombatWeapons);
        record.Shield=Pick(ref random,definition.Shields);
        // The shield was already drawn, so clearing it for a two-handed warrior weapon does not
        // shift later draws.
        if(definition.Id=="PrimeWarrior" && !NpcFinalPolicy.OneHanded(record.Weapon)) record.Shield="";
        // Farmers take a Cultivator with the clamped cultivatorChance and a Scythe otherwise.
        record.Peace=definition.Id=="PrimeFarmer" ? (Unit(ref random)<Math.Max(0f,Math.Min(1f,cultivatorChance))?"Cultivator":"Scythe") : Pick(ref random,definition.PeaceItems);
        List<string> protection=new List<string>();
        string chest=Pick(ref random,gender==0?definition.MaleChest:definition.FemaleChest);
        string legs=Pick(ref random,definition.Legs);
        string helmet=Pick(ref random,gender==0?definition.MaleHelmets:definition.FemaleHelmets);
        if(!string.IsNullOrEmpty(chest) && (!definition.PartialArmor || Unit(ref random)<0.75)) protection.Add(chest);
        if(!string.IsNullOrEmpty(legs) && (!definition.PartialArmor || Unit(ref random)<0.75)) protection.Add(legs);
        // Because of short-circuiting, the helmet draws happen only when a helmet name exists, and
        // the 75% partial-armor draw happens only after the helmet chance passes.
        if(!string.IsNullOrEmpty(helmet) && Unit(ref random)<definition.HelmetChance && (!definition.PartialArmor || Unit(ref random)<0.75)) protection.Add(helmet);
        // Partial armor never leaves a settler with no protection while a chest item is available.
        if(definition.PartialArmor && protection.Count==0 && !string.IsNullOrEmpty(chest)) protection.Add(chest);
        record.ProtectionItems=protection.ToArray();
        OutfitDefinition outfit=NpcOutfitPolicy.Pick(definition,gender,ref random);
        List<string> visible=new List<string>();
        if(!string.IsNullOrEmpty(outfit.Chest)) visible.Add(outfit.Chest);
        if(!string.IsNullOrEmpty(outfit.Legs)) visible.Add(outfit.Legs);
        foreach(string item in protection)
            if(item.StartsWith("Helmet",StringComparison.Ordinal) && (definition.CosmeticHelmetChance<0f || Unit(ref random)<definition.CosmeticHelmetChance)) visible.Add(item);
        record.Armor=visible.ToArray();
        if(!NpcOutfitPolicy.RecordCompatible(definition,record)) throw new InvalidOperationException(definition.Id+": generated invalid outfit");
        return record;
    }
}
