using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
namespace WelroNor.PrimeSwampNPCs;

// Body armor comes from the NPC's look when that rating is known valid,
// otherwise from its definition.
public sealed class PrimeSettlerHumanoid : Humanoid
{
    /// <summary>
    /// A negative look rating counts as unset. Without a definition the armor is 0.
    /// </summary>
    public override float GetBodyArmor()
        => GetComponent<NpcRuntime>()?.Look is { } look && look.CombatArmor >= 0 ? look.CombatArmor : GetComponent<NpcRuntime>()?.Definition?.BaseArmor ?? 0;

    // The ZDO flag gives the network owner one explicit final transition.
    public override void OnDeath()
    {
        if (!TryGetComponent(out ZNetView view) || !view.IsValid() || !NpcBehaviorPolicy.BeginDeath(view.IsOwner(), view.GetZDO().GetBool("PrimeNPC_deathStarted"))) return;
        // The flag is set before the base call and lives on the ZDO, so it survives an ownership
        // change and later calls return early.
        view.GetZDO().Set("PrimeNPC_deathStarted", true);
        base.OnDeath();
    }
    // The corpse gets its own visual copy before Humanoid's cleanup.
    protected override void OnRagdollCreated(Ragdoll ragdoll)
    {
        GetComponent<NpcRuntime>()?.PrepareRagdoll(ragdoll.GetComponent<VisEquipment>());
        base.OnRagdollCreated(ragdoll);
    }
}
