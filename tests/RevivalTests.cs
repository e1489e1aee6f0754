/*
 * Runs the host on an old world whose swamp huts lie in zones not yet generated. It checks that
 * restored generation swaps a vanilla hut for its Prime location, and that player building next to
 * a hut leaves the slot empty. It also checks that textures load only when the texture mod is
 * present.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests;

/// <summary>
/// The Revival plugin's jobs from the host.
/// </summary>
public class RevivalTests
{
    // World "R5", created before the mods were installed, has a vanilla SwampHut4 at (242.6, 272.7)
    // and a SwampHut5 at (463.4, 63.4), both in swamp zones not generated yet.
    private static readonly string[] Restore = HostRun.KillBonemass.Append("wait 30").ToArray();

    [Fact]
    public void RestoredGenerationReplacesAVanillaHutWithItsPrimeLocation()
    {
        // Going to the SwampHut4 coordinates after the restoration generates that zone. There the
        // Prime hut must be placed, initialized as a settlement and given residents.
        var output = HostRun.OldWorld().RunWorld("R5", Restore.Concat(new[] { "goto 243 273", "wait 5", "prime_revival_audit", "find Prime" }).ToArray());
        Assert.Contains("NEW_ZONE_LOCATION zone=(4, 4) SwampHut4 -> PrimeSwampHut4", output);
        Assert.Contains("BLUEPRINT_END PrimeSwampHut4 factoryVerified=True", output);
        Assert.Contains("PrimeSwampHut4 placed=True position=(242.64, 31.53, 272.68) zoneGenerated=True", output);
        Assert.Contains("SETTLEMENT_INITIALIZED PrimeSwampHut4|4|4", output);
        Assert.Contains("FOUND PrimeFisherman", output);
    }

    [Fact]
    public void ProtectedPlayerContentLeavesTheSlotEmpty()
    {
        // A workbench is spawned at the SwampHut5 site before the 30-second wait, so the zone
        // holds player content and no hut of either kind is placed.
        var output = HostRun.OldWorld().RunWorld("R5", "spawn Bonemass", "hit Bonemass 100000", "goto 463 63", "spawn piece_workbench", "wait 30", "prime_revival_audit");
        Assert.Contains("NEW_ZONE_LOCATION_SKIPPED protected persistent content zone=(7, 1)", output);
        Assert.DoesNotContain("SwampHut5", HostRun.Between(output, "> prime_revival_audit"));
    }

    [Fact]
    public void TextureModFindsTexturesShippedInThePackage()
    {
        var host = new HostRun();
        // Copies a shipped texture under a Rock_3 name, showing that the texture mod reads files
        // from the package's own CustomTextures folder.
        File.Copy(Path.Combine(host.Plugins, "002_WelroNorPrimeSwampRevival", "CustomTextures", "object_SwampTree1_MainTex.png"), Path.Combine(host.Plugins, "002_WelroNorPrimeSwampRevival", "CustomTextures", "object_Rock_3_MainTex.png"));
        var output = host.Run("quit");
        Assert.Contains("[Info   :Custom Textures] loaded texture object_Rock_3_MainTex.png", output);
    }

    [Fact]
    public void WithoutTheTextureModNothingIsPatched()
    {
        var output = new HostRun().Without("CustomTextures").Run("prime_revival_status");
        Assert.Contains("0.1.14: restored Swamp generation waits", output);
        Assert.DoesNotContain("loaded texture", output);
        Assert.DoesNotContain("Exception", output);
    }
}
