/*
 * Chooses what settlers shout and when they react after a player's aggression. Kind 1 picks from
 * warnings and any other kind from hostile lines, and about one draw in five uses the profession's
 * own pair of lines instead of the shared list. The last spoken line is avoided by stepping to the
 * next one.
 */
namespace WelroNor.PrimeSwampNPCs;

internal static class NpcReactionPolicy {
    /// <summary>
    /// Combat starts only for a player who is aggravated and engaged and is not fleeing.
    /// </summary>
    internal static bool Combat(bool player,bool aggravated,bool engaged,bool fleeing)=>player && aggravated && engaged && !fleeing;
    internal static bool Cooldown(long now,long next)=>now>=next;
    internal static readonly string[] Warnings={"Oi! Watch what you're doing!","Keep your hands to yourself!","That's not yours to break!","Hey! Stop that!","You looking for trouble?","Careful now, stranger.","I'll not warn you twice!","Leave that alone!","Have you lost your senses?","That's someone's home, you fool!","Easy there! We don't want trouble.","One more swing and you'll regret it!","You break it, you answer to us!","Put that weapon away!","Mind yourself, stranger!"};
    internal static readonly string[] Hostile={"You asked for it!","I'll spill your guts!","You'll pay for that!","Come here, you bastard!","I'll put you in the ground!","No mercy for you!","Let's see you try that again!","You're dead, fool!","I'll feed you to the leeches!","I'll crack your skull!","Your bones will decorate this swamp!","You'll make fine Draugr bait!","I've buried better men than you!","You picked the wrong village!","I'll send you to Hel!"};
    /// <summary>
    /// Each entry holds two arrays: index 0 for warnings and index 1 for hostile lines, chosen by
    /// kind-1.
    /// </summary>
    internal static readonly System.Collections.Generic.Dictionary<string,string[][]> Professions=new(){
        {"PrimeFarmer",new[]{new[]{"Leave our harvest tools alone!","Mind the farm, stranger!"},new[]{"You'll reap what you sow!","This soil has room for one more!"}}},
        {"PrimeCommoner",new[]{new[]{"We live here!","Leave our home standing!"},new[]{"We defend our own!","You've worn out your welcome!"}}},
        {"PrimeFisherman",new[]{new[]{"Don't break my fishing gear!","Mind the nets, stranger!"},new[]{"I'll gut you like a fish!","The leeches can have you!"}}},
        {"PrimeWitch",new[]{new[]{"Mind my hut, fool!","Keep that blade away from my pots!"},new[]{"You'll rue crossing me!","The bog will swallow you!"}}},
        {"PrimeDruid",new[]{new[]{"Leave this shelter in peace!","Show some respect for this place!"},new[]{"The roots will drink your blood!","You have disturbed this grove!"}}},
        {"PrimePriest",new[]{new[]{"Respect this humble shelter!","Stay your hand, stranger!"},new[]{"Hel awaits you!","Your violence ends here!"}}},
        {"PrimeSculptor",new[]{new[]{"Keep your blade off my work!","That stone took days to shape!"},new[]{"I'll carve your epitaph!","You'll pay for every chip!"}}},
        {"PrimeWarrior",new[]{new[]{"Lower that weapon, stranger!","Leave the settlement standing!"},new[]{"Face my steel!","Stand and fight!"}}},
        {"PrimeSwimmer",new[]{new[]{"Leave our well alone!","Mind the shelter, stranger!"},new[]{"I'll drag you under!","Keep away from my friends!"}}},
    };
    /// <summary>
    /// The Unit draw always happens, even for professions that are not in the table. If the picked
    /// line equals last, the next line is used with wrap-around, so in a two-line array with start
    /// 1 it falls back to index 0.
    /// </summary>
    internal static string Choose(string profession,int kind,string last,ref uint seed){
        string[] fallback=kind==1?Warnings:Hostile;
        string[] lines=NpcPolicy.Unit(ref seed)<0.2 && Professions.TryGetValue(profession,out string[][] specific)?specific[kind-1]:fallback;
        int start=NpcPolicy.Pick(ref seed,lines.Length); return lines[start]==last?lines[(start+1)%lines.Length]:lines[start];
    }
}
