/*
 * Plugin entry that binds config, installs patches, and turns a validated Bonemass death into a
 * permanent world restoration with a timed cinematic. Clients report the death to the server; the
 * server checks the boss prefab and owner, sets the global key, and schedules the start 3 s ahead.
 * It then broadcasts the start time and a cleanup package, and clients accept these only from the
 * server peer. Also holds the sequence timing and scenery replacement rules and some console
 * diagnostics. SpacingAllocation speeds up ExpandWorldData range checks with buckets that
 * RegisterLocation keeps up to date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using WelroNor.PrimeSwampNPCs;
namespace WelroNor.PrimeSwampRevival;
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,VersionStrictness.Patch)]
[BepInPlugin(Id,"Prime Swamp Revival","0.1.14")][BepInDependency(Jotunn.Main.ModGuid,"2.30.2")][BepInDependency(PrimeSwampNPCsPlugin.Id,"0.1.9")][BepInDependency("expand_world_data",BepInDependency.DependencyFlags.HardDependency)][BepInDependency("com.primeswamp.trees","0.4.2")][BepInDependency("cjayride.CustomTextures",BepInDependency.DependencyFlags.SoftDependency)]
public sealed class PrimeSwampRevivalPlugin:BaseUnityPlugin
{
internal const string Id="com.prime.swamprevival";
/// <summary>
/// Delegate to the private GetServerPeerID so routed messages can be checked against, or sent to,
/// the server peer.
/// </summary>
static readonly System.Func<ZRoutedRpc,long> Server=AccessTools.MethodDelegate<System.Func<ZRoutedRpc,long>>(AccessTools.Method(typeof(ZRoutedRpc),"GetServerPeerID"));
internal static PrimeSwampRevivalPlugin Instance;
internal static long sequenceStart;
/// <summary>
/// Maps a boss ZDO to the peer that owned it. Ownership is recorded before death so the server can
/// still check it after the ZDO is gone.
/// </summary>
internal static readonly Dictionary<ZDOID,long> BossOwners=new Dictionary<ZDOID,long>();
ZRoutedRpc routed;ZNet world;Harmony harmony;
internal static string Key=>PrimeSwampNPCsPlugin.RestorationStateKey;
internal static bool Active=>ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(Key);
/// <summary>
/// 160,000,000 ticks is 16 s at 10,000,000 ticks per second, matching RevivalPolicy.Duration.
/// </summary>
internal static bool GenerationAllowed=>ActivationPolicy.Ready(Active,sequenceStart,Now,160_000_000L,Cinematic.Visible,UnityEngine.Time.frameCount,Cinematic.ReleasedFrame);
internal static bool HasGraphics=>SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Null;
internal static bool VisualReady=>GenerationAllowed;
internal static bool ContentReady=>PrimeSceneryRegistry.Ready && GenerationAllowed && ActivationPipeline.Ready;
// ZNet.GetTime().Ticks is a stable elapsed-time domain for the world session.
internal static long Now=>ZNet.instance?ZNet.instance.GetTime().Ticks:0L;internal static bool Playing=>sequenceStart>0L && Now>=sequenceStart && Now<sequenceStart+160_000_000L;
void Awake(){
// Accepted range is 1 to 250 metres.
CinematicSafety.RadiusSetting=Config.Bind("Cinematic","HostileCleanupRadius",100f,new BepInEx.Configuration.ConfigDescription("Server-authoritative one-time hostile cleanup radius around each player receiving the cinematic, metres.",new BepInEx.Configuration.AcceptableValueRange<float>(1f,250f)));
Instance=this;
PrimeSceneryRegistry.Install();
PrimeNativeMusic.Load();
// Instance is set before the installers run. Any of them can reach the plugin through it.
harmony=new Harmony(Id);harmony.PatchAll();Integration.Install(harmony);BiomeState.Install(harmony);FutureGeneration.Install(harmony);TextureCompatibility.Install(harmony);SimpleDiagnostics.Install();if(MusicMan.instance)PrimeNativeMusic.Apply(MusicMan.instance);Logger.LogInfo("0.1.14: restored Swamp generation waits for its configured vegetation table.");
}
internal void Note(string message)=>Logger.LogInfo(message);
internal void ReportError(string message)=>Logger.LogError(message);
/// <summary>
/// Handlers are registered again whenever the ZRoutedRpc instance changes. The dying handler
/// records an owner only on the server, for a Bonemass ZDO, when the sender is its current owner.
/// </summary>
internal void EnsureRpc(){if(ZRoutedRpc.instance==null||routed==ZRoutedRpc.instance)return;routed=ZRoutedRpc.instance;routed.Register<ZDOID>("PrimeSwamp_BonemassDeath",DeathRequest);routed.Register<ZDOID>("PrimeSwamp_BonemassDying",(long sender,ZDOID id)=>{if(!ZNet.instance||!ZNet.instance.IsServer())return;ZDO z=ZDOMan.instance?.GetZDO(id);if(z!=null&&z.GetPrefab()==StringExtensionMethods.GetStableHashCode("Bonemass")&&z.GetOwner()==sender)BossOwners[id]=sender;});routed.Register<long>("PrimeSwamp_Revival",BeginSequence);
routed.Register<ZPackage>("PrimeSwamp_CinematicSafety",(long sender,ZPackage packet)=>{if(sender==Server(routed))CinematicSafety.Receive(packet);});}
void Update(){EnsureRpc();
// A new world clears the schedule, recorded owners and cleanup state, so nothing carries over
// between sessions.
if(world!=ZNet.instance){world=ZNet.instance;sequenceStart=0;BossOwners.Clear();CinematicSafety.Reset();}ActivationPipeline.Step();}
/// <summary>
/// The server checks its own recorded owner directly; a client forwards the ZDO id to the server
/// peer.
/// </summary>
internal void ReportDeath(ZDOID id){EnsureRpc();if(routed==null)return;if(ZNet.instance&&ZNet.instance.IsServer()){if(BossOwners.TryGetValue(id,out long owner))DeathRequest(owner,id);return;}routed.InvokeRoutedRPC(Server(routed),"PrimeSwamp_BonemassDeath",id);}
internal void ObserveDeath(ZDOID id,long owner){BossOwners[id]=owner;EnsureRpc();if(ZNet.instance&&!ZNet.instance.IsServer())routed.InvokeRoutedRPC(Server(routed),"PrimeSwamp_BonemassDying",id);}
/// <summary>
/// Runs only on the server, and only while no sequence is scheduled, so repeated reports in one
/// session are ignored.
/// </summary>
void DeathRequest(long sender,ZDOID id){
if(!ZNet.instance||!ZNet.instance.IsServer()||!ZoneSystem.instance||sequenceStart>0)return;
// Never commit restoration if authored scenery validation failed during this session.
if(!PrimeSceneryRegistry.Ready){Logger.LogError("RESTORATION_BLOCKED scenery catalog not ready; world key was not changed.");return;}
// The boss ZDO may already be removed; the owner recorded before death is then used for both the
// prefab and owner checks.
ZDO z=ZDOMan.instance?.GetZDO(id);bool natural=z!=null&&z.GetPrefab()==StringExtensionMethods.GetStableHashCode("Bonemass");bool owner=natural&&z.GetOwner()==sender;if(z==null&&BossOwners.TryGetValue(id,out long observed)){natural=true;owner=observed==sender;}
// The global key is set before the start is broadcast; once set, Trigger refuses any later death.
if(!RevivalPolicy.Trigger(true,ZoneSystem.instance.GetGlobalKey(Key),natural,owner))return;ZoneSystem.instance.SetGlobalKey(Key);
// ZNet.GetTime().Ticks is the authoritative session time; start three seconds after the death.
sequenceStart=Now+30_000_000L;
// A cleanup failure is logged but does not stop the revival broadcast.
try{var cleanup=CinematicSafety.BeginServer(sequenceStart);if(cleanup!=null)routed.InvokeRoutedRPC(0L,"PrimeSwamp_CinematicSafety",cleanup);}catch(Exception e){Logger.LogError("CINEMATIC_SAFETY_FAILED (finite event window): "+e);}
routed.InvokeRoutedRPC(0L,"PrimeSwamp_Revival",sequenceStart);
Logger.LogInfo("RESTORATION_COMMITTED "+Key+" boss="+id+" start="+sequenceStart);
}
/// <summary>
/// Accepts only the server's start, only if positive, and only up to 2 s after it. Example: start
/// 100 s and Now 102.5 s is rejected as stale. The first start wins; the same value repeated is
/// accepted.
/// </summary>
void BeginSequence(long sender,long start){if(routed==null||sender!=Server(routed)||start<=0||Now>start+20_000_000L)return;if(sequenceStart>0&&sequenceStart!=start)return;sequenceStart=start;}
/// <summary>
/// Any failure while drawing removes the overlay so the screen cannot stay black.
/// </summary>
void LateUpdate(){try{Cinematic.Tick();}catch(Exception e){Cinematic.Release();Logger.LogError("CINEMATIC_FAILED overlay released: "+e);}}
void OnDestroy(){PrimeSceneryRegistry.Uninstall();Cinematic.Release();CinematicSafety.Reset();harmony?.UnpatchSelf();if(Instance==this)Instance=null;}
}
[HarmonyPatch(typeof(Character),"OnDeath")]
static class BonemassDeath
{
/// <summary>
/// Only the instance that owns the ZDO reports; the name is compared after removing "(Clone)".
/// </summary>
static void Prefix(Character __instance,out ZDOID __state)
{__state=default;if(__instance.gameObject.name.Replace("(Clone)","").Trim()!="Bonemass")return;var nview=__instance.GetComponent<ZNetView>();if(!nview||!nview.IsValid()||!nview.IsOwner())return;__state=nview.GetZDO().m_uid;PrimeSwampRevivalPlugin.Instance?.ObserveDeath(__state,nview.GetZDO().GetOwner());
}
/// <summary>
/// Lowest priority runs this postfix after the other postfixes on OnDeath.
/// </summary>
[HarmonyPriority(int.MinValue)]
static void Postfix(ZDOID __state){if(__state!=default)PrimeSwampRevivalPlugin.Instance?.ReportDeath(__state);}
}
[HarmonyPatch(typeof(PrimeSwampNPCsPlugin),"RestorationReady",MethodType.Getter)]
static class DeferredNpcRestoration{static void Postfix(ref bool __result)=>__result=__result&&(FutureGeneration.Current?.Restored??false);}
[HarmonyPatch(typeof(Character),"CheckDeath")]
static class ObserveBossOwner{static void Prefix(Character __instance){if(!ZNet.instance||!ZNet.instance.IsServer()||!__instance.IsBoss()||__instance.gameObject.name.Replace("(Clone)","").Trim()!="Bonemass")return;var v=__instance.GetComponent<ZNetView>();if(v&&v.IsValid())PrimeSwampRevivalPlugin.BossOwners[v.GetZDO().m_uid]=v.GetZDO().GetOwner();}}
[HarmonyPatch(typeof(Character),"RPC_Damage")]
static class BlackoutSafety{static bool Prefix(Character __instance)=>!__instance.IsPlayer()||!CinematicSafety.Active;}
/// <summary>
/// A membership set over a list that only grows. Example: the list goes from 3 to 5 entries, so one
/// call reads 2.
/// </summary>
sealed class ProcessedObjectIndex
{
 readonly HashSet<int> seen=new HashSet<int>();
 int indexed;
 internal long EntriesRead;
 // Each call examines only entries appended since the last index.
 internal bool Contains(List<int> source,int identity)
 {
  // A list shorter than what was indexed has been cleared or replaced, so the set is rebuilt.
  if(source.Count<indexed){seen.Clear();indexed=0;}
  while(indexed<source.Count){seen.Add(source[indexed++]);EntriesRead++;}return seen.Contains(identity);
 }
}
internal static class RevivalPolicy
{internal const string First="An ancient corruption begins to fade…",Second="Slowly, life returns to the wetlands…";
internal const double Delay=3.0,FadeIn=2.0,Reveal=14.0,Duration=16.0;
internal static bool Trigger(bool server,bool restored,bool bonemass,bool owner)=>server&&!restored&&bonemass&&owner;
/// <summary>
/// Example: t = 1 gives 0.5 while fading in, t = 14 gives 1, and t = 15 gives (16 - 15) / 2 = 0.5.
/// </summary>
internal static float Black(double t)=>t<0||t>=Duration?0:t<FadeIn?(float)(t/FadeIn):t<Reveal?1:(float)((Duration-t)/FadeIn);
/// <summary>
/// First line shows for 2 to 6.5 s and second for 7 to 11.5 s; the half second between them is
/// blank.
/// </summary>
internal static int Message(double t)=>t>=2.0&&t<6.5?1:t>=7.0&&t<11.5?2:0;
/// <summary>
/// Ramps over 0.5 s at each end of a message. Example: t = 2.25 gives s = 0.25 and alpha 0.5; t =
/// 6.25 gives s = 4.25 and (4.5 - 4.25) / 0.5 = 0.5.
/// </summary>
internal static float TextAlpha(double t){int m=Message(t);if(m==0)return 0;double s=t-(m==1?2.0:7.0);return(float)Math.Min(1,Math.Min(s/.5,(4.5-s)/.5));}
/// <summary>
/// Null is treated as empty, so it is preserved only if it is exactly Bonemass.
/// </summary>
internal static bool Preserve(string name)=>name=="Bonemass"||(name??"").IndexOf("Crypt",StringComparison.OrdinalIgnoreCase)>=0;
// Proof-of-concept ordinary-scenery replacements plus native monuments/altars.
internal static bool Ordinary(string name)=>!string.IsNullOrEmpty(name)&&(name.StartsWith("SwampHut",StringComparison.Ordinal)||name.StartsWith("SwampRuin",StringComparison.Ordinal)||name.StartsWith("SwampWell",StringComparison.Ordinal)||name.StartsWith("StoneTower",StringComparison.Ordinal)||name.StartsWith("Grave",StringComparison.Ordinal)||name.StartsWith("Runestone",StringComparison.Ordinal));
// Structures remain structures; ordinary graves/runestones become Prime stone
// altar cubes rather than losing their interaction.
internal static string Replacement(string source)=>!Ordinary(source)?null:source.StartsWith("Grave",StringComparison.Ordinal)||source.StartsWith("Runestone",StringComparison.Ordinal)?"PrimeSwampSquare1":source.StartsWith("SwampRuin",StringComparison.Ordinal)?(!source.EndsWith("2",StringComparison.Ordinal)?"PrimeSwampRuin1":"PrimeSwampRuin2"):source.StartsWith("SwampWell",StringComparison.Ordinal)?"PrimeSwampWell1":source.StartsWith("StoneTower",StringComparison.Ordinal)?"PrimeSwampTower1":source.StartsWith("SwampHut",StringComparison.Ordinal)?"PrimeSwampHut"+(source.Length>8&&char.IsDigit(source[8])?source[8].ToString():"1"):null;}
/// <summary>
/// Read-only console commands for checking restoration state from inside the game.
/// </summary>
internal static class SimpleDiagnostics
{static readonly System.Func<ZoneSystem,Vector2s,bool> Generated=AccessTools.MethodDelegate<System.Func<ZoneSystem,Vector2s,bool>>(AccessTools.Method(typeof(ZoneSystem),"IsZoneGenerated"));internal static void Install(){
new Terminal.ConsoleCommand("prime_revival_ambient","Read registered ambient prefabs and active dynamic spawn rules.",a=>{if(!ZNetScene.instance)return;foreach(var p in new[]{"PrimeBoar","PrimeNeck","PrimeForestSpirit","Seagal","Fish1","Fish2"})a.Context.AddString(p+" registered="+(ZNetScene.instance.GetPrefab(p)!=null));a.Context.AddString(Integration.AmbientSummary());a.Context.AddString("Custom bird/fish variants are NOT defined; Seagal/Fish1/Fish2 are the existing vanilla-prefab Swamp rules.");});
new Terminal.ConsoleCommand("prime_revival_status","Read visual/future-generation state; migration permanently absent.",a=>a.Context.AddString("Revival 0.1.14 visualReady="+PrimeSwampRevivalPlugin.VisualReady+" contentReady="+PrimeSwampRevivalPlugin.ContentReady+" migration=REMOVED "+BlueprintWitness.Last));
new Terminal.ConsoleCommand("prime_revival_zone","Read actual native zone generation state.",a=>{if(!Player.m_localPlayer||!ZoneSystem.instance)return;var z=ZoneSystem.GetZone(Player.m_localPlayer.transform.position);a.Context.AddString("zone="+z+" nativeGenerated="+Generated(ZoneSystem.instance,z)+" existing physical objects never retroactively changed");});
// Checks enabled PrimeSwamp locations only; Minimum throws on the first bad blueprint, so the
// report names one failure.
new Terminal.ConsoleCommand("prime_revival_preflight","Validate registered Prime blueprints without creating objects.",a=>{try{int n=0;foreach(var l in Integration.ConfiguredLocations.Where(l=>l.m_enable&&Integration.Name(l).StartsWith("PrimeSwamp",StringComparison.Ordinal))){int min=BlueprintWitness.Minimum(Integration.Name(l),null);n++;if(Integration.Name(l)=="PrimeSwampBogWitch1")a.Context.AddString("PrimeSwampBogWitch1 mandatory leaves="+min);}a.Context.AddString("PREFLIGHT PASS blueprints="+n);}catch(Exception e){a.Context.AddString("PREFLIGHT FAILED "+e.GetBaseException().Message);}});
// Lists the eight location reservations nearest to the player with their placed and zone-generated
// flags.
new Terminal.ConsoleCommand("prime_revival_audit","Read nearest reservations; placed flag alone is not physical verification.",a=>{if(!Player.m_localPlayer||!ZoneSystem.instance)return;foreach(var l in ZoneSystem.instance.m_locationInstances.Values.OrderBy(l=>(l.m_position-Player.m_localPlayer.transform.position).sqrMagnitude).Take(8))a.Context.AddString(Integration.Name(l.m_location)+" placed="+l.m_placed+" position="+l.m_position+" zoneGenerated="+Generated(ZoneSystem.instance,ZoneSystem.GetZone(l.m_position)));a.Context.AddString(BlueprintWitness.Last);});}}
// Keep native dependency planning intact while enforcing same-named spacing in
// linear time. The only semantic difference is not evaluating the identical
// name against the same location instance repeatedly within one allocation.
internal static class SpacingAllocation
{
/// <summary>
/// One session per range-check object, held weakly so it disappears with that object.
/// </summary>
static readonly ConditionalWeakTable<object,Session> sessions=new ConditionalWeakTable<object,Session>();
internal sealed class Session{internal ZoneSystem.ZoneLocation Definition;internal long Started,Reported,WorkTicks,WorstTicks,Queries,Distances;internal int Slices;internal int Count;internal ZoneSystem World;internal object Registry;internal MatchingBuckets<ZoneSystem.LocationInstance> Buckets;}
internal sealed class Call{internal Session Previous;internal Session Session;internal ZoneSystem.ZoneLocation Planning;internal long Start;}
/// <summary>
/// The session whose call is in progress; Call.Previous restores the outer one when calls nest.
/// </summary>
static Session active;
static System.Reflection.FieldInfo locationField;
static System.Func<ZoneSystem.ZoneLocation,string,bool> matchesGroup;

internal static void Install(Harmony harmony)
{
 matchesGroup=AccessTools.MethodDelegate<System.Func<ZoneSystem.ZoneLocation,string,bool>>(AccessTools.Method(AccessTools.TypeByName("ExpandWorldData.Locations.LocationExtra"),"MatchesTarget",new[]{typeof(ZoneSystem.ZoneLocation),typeof(string)}));
 var type=AccessTools.TypeByName("ExpandWorldData.Locations.HaveLocationInRange");
 harmony.Patch(AccessTools.Method(type,"InRange",new[]{typeof(ZoneSystem),typeof(Vector3),typeof(SoftReferenceableAssets.AssetID),typeof(string),typeof(float)}),new HarmonyMethod(typeof(SpacingAllocation),nameof(Range)));
}

/// <summary>
/// Saves the previous session and planning definition in the call state, then makes this session
/// current. Slices counts calls and logs once on the first.
/// </summary>
internal static void Prefix(object __instance,out Call __state)
{
 if(locationField==null)locationField=__instance.GetType().GetField("location",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public);
 var definition=(ZoneSystem.ZoneLocation)locationField.GetValue(__instance);
 var session=sessions.GetValue(__instance,_=>new Session{Definition=definition,Started=System.Diagnostics.Stopwatch.GetTimestamp(),Reported=System.Diagnostics.Stopwatch.GetTimestamp()});
 __state=new Call{Previous=active,Planning=FutureGeneration.Planning,Session=session,Start=System.Diagnostics.Stopwatch.GetTimestamp()};
 active=session;FutureGeneration.Planning=definition;
 if(session.Slices++==0)PrimeSwampRevivalPlugin.Instance?.Note("ALLOC_BEGIN name="+Integration.Name(definition)+" quantity="+definition.m_quantity);
}

/// <summary>
/// Restores the outer session and planning definition. It logs when the allocation ends, on a false
/// result or an exception, or at most every 5 s while it runs.
/// </summary>
internal static Exception Finalizer(Call __state,bool __result,Exception __exception)
{
 if(__state==null)return __exception;Session session=__state.Session;long now=System.Diagnostics.Stopwatch.GetTimestamp();long elapsed=now-__state.Start;
 session.WorkTicks+=elapsed;session.WorstTicks=Math.Max(session.WorstTicks,elapsed);active=__state.Previous;FutureGeneration.Planning=__state.Planning;
 if(!__result||__exception!=null||now-session.Reported>5*System.Diagnostics.Stopwatch.Frequency){
 PrimeSwampRevivalPlugin.Instance?.Note((!__result||__exception!=null?"ALLOC_END":"ALLOC_PROGRESS")+" name="+Integration.Name(session.Definition)+" slices="+session.Slices+" elapsedMs="+Ms(now-session.Started)+" workMs="+Ms(session.WorkTicks)+" worstSliceMs="+Ms(session.WorstTicks)+" spacingQueries="+session.Queries+" identityTests="+(session.Buckets?.MatchCalls??0)+" distanceTests="+session.Distances+" error="+(__exception?.GetBaseException().Message??"none"));session.Reported=now;}
 return __exception;
}
static string Ms(long ticks)=>(ticks*1000.0/System.Diagnostics.Stopwatch.Frequency).ToString("F1",System.Globalization.CultureInfo.InvariantCulture);
/// <summary>
/// Answers only name-based queries (default asset id) while a session is current and its definition
/// has no valid prefab; anything else runs the original. The answer is true when any bucketed
/// instance lies strictly within the radius, and the original is then skipped.
/// </summary>
static bool Range(ZoneSystem __0,Vector3 __1,SoftReferenceableAssets.AssetID __2,string __3,float __4,ref bool __result)
{
 Session session=active;if(session?.Definition==null||session.Definition.m_prefab.IsValid||!__2.Equals(default(SoftReferenceableAssets.AssetID)))return true;
 // Rebuild only when the world/registry identity or count changes. The normal
 // path adds one bucket in RegisterLocation, avoiding whole-map maintenance.
 if(session.Buckets==null||session.World!=__0||session.Registry!=__0.m_locationInstances||session.Count!=__0.m_locationInstances.Count)
 {
  session.World=__0;session.Registry=__0.m_locationInstances;session.Count=__0.m_locationInstances.Count;string name=Integration.Name(session.Definition);
  // An instance matches if it has the session's location name, or, for a non-empty group, if the
  // group matcher accepts it.
  session.Buckets=new MatchingBuckets<ZoneSystem.LocationInstance>(__0.m_locationInstances.Values,(entry,group)=>entry.m_location!=null&&(Integration.Name(entry.m_location)==name||(group.Length>0&&matchesGroup(entry.m_location,group))));
 }
 session.Queries++;__result=false;foreach(var entry in session.Buckets.Get(__3)){session.Distances++;if(Vector3.Distance(entry.m_position,__1)<__4){__result=true;break;}}
 return false;
}
/// <summary>
/// When exactly one new instance appeared, it is added to the buckets in place. An instance already
/// present at that zone, or any other count change, drops the buckets so the next query rebuilds
/// them.
/// </summary>
internal static void Registered(ZoneSystem world,Vector3 point,bool existed)
{
 Session session=active;if(session?.Buckets==null||session.World!=world||session.Registry!=world.m_locationInstances)return;
 if(!existed&&world.m_locationInstances.Count==session.Count+1&&world.m_locationInstances.TryGetValue(ZoneSystem.GetZone(point),out var entry)){session.Buckets.Add(entry);session.Count=world.m_locationInstances.Count;return;}
 // Any duplicate/replaced/removed instance forces a fresh index.
 if(existed||world.m_locationInstances.Count!=session.Count)session.Buckets=null;
}
}
[HarmonyPatch(typeof(ZoneSystem),"RegisterLocation")]
static class UpdateSpacingBuckets
{
 /// <summary>
 /// Records whether the zone already held an instance, so the postfix can tell an addition from a
 /// replacement.
 /// </summary>
 static void Prefix(ZoneSystem __instance,Vector3 __1,out bool __state)=>__state=__instance.m_locationInstances.ContainsKey(ZoneSystem.GetZone(__1));
 static void Postfix(ZoneSystem __instance,Vector3 __1,bool __state)=>SpacingAllocation.Registered(__instance,__1,__state);
}
/// <summary>
/// Remembers the world, source, defaults and their counts. Matches stays false until Remember has
/// been called once.
/// </summary>
sealed class SpawnRefreshGate{object world,source,defaults;int sourceCount,defaultCount;bool initialized;internal bool Matches(object w,object s,object d,int n,int m)=>initialized&&world==w&&source==s&&defaults==d&&sourceCount==n&&defaultCount==m;internal void Remember(object w,object s,object d,int n,int m){world=w;source=s;defaults=d;sourceCount=n;defaultCount=m;initialized=true;}}
