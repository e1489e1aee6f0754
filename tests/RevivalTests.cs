using System.IO;
using Xunit;

namespace Tests;

/// <summary>
/// The Revival plugin's jobs from the host.
/// </summary>
public class RevivalTests
{
    [Fact]
    public void TextureModFindsTexturesShippedInThePackage()
    {
        var host = new HostRun();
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
