/*
 * Starts the host with both plugins and checks that they load, register their prefabs and answer a
 * status command. Each remaining case corrupts one data file to show which plugin stops and which
 * carries on. Edit rewrites a file in the installed package before the run.
 */
using System.Linq;
using Xunit;

namespace Tests;

/// <summary>
/// N1, N2, R1 and R2 as a user starts them: the host with both plugins installed.
/// </summary>
public class StartTests
{
    internal static readonly string[] Professions = { "PrimeFarmer", "PrimeSwimmer", "PrimeDruid", "PrimeWitch", "PrimeFisherman", "PrimeWarrior", "PrimePriest", "PrimeCommoner", "PrimeSculptor" };
    private const string NpcData = "001_WelroNorPrimeSwampNPCs/plugins/Data/", RevivalData = "002_WelroNorPrimeSwampRevival/plugins/Data/";

    [Fact]
    public void BothPluginsLoadRegisterAndAnswer()
    {
        // The 40-second wait lets the spawned farmer appear and animate before find looks for it.
        var output = new HostRun().Run("prime_revival_status", "spawn PrimeFarmer", "wait 40", "find PrimeFarmer", "quit");
        Assert.Contains("Validated all four configuration files", output);
        Assert.Contains("PrimeSwampNPCs 0.1.9", output);
        Assert.Contains("REGISTERED PrimeSettlementWard", output);
        foreach (var id in Professions) Assert.Contains("REGISTERED " + id + " ", output);
        Assert.Contains("0.1.14: restored Swamp generation waits", output);
        Assert.Contains("PRIME_SCENERY_READY checked=", output);
        Assert.Contains("PRIME_MUSIC_READY entries=", output);
        Assert.Contains("NPC world identity: name=TestWorld; UID=", output);
        Assert.Contains("Revival 0.1.14 visualReady=False contentReady=", output);
        Assert.Contains("FOUND PrimeFarmer", output);
        Assert.Contains("ANIM Swamp Farmer ", output);
        Assert.DoesNotContain("Exception", output);
    }

    [Theory]
    [InlineData("professions.json", "a profession without health")]
    [InlineData("appearance.json", "a colour channel above one")]
    [InlineData("dialogue.json", "a pool with 14 lines")]
    [InlineData("settlements.json", "an unknown profession")]
    [InlineData("settlements.json", "a Swimmer outside the well")]
    public void DataMistakeStopsTheNpcPluginBeforeAnythingIsPatched(string file, string mistake)
    {
        var output = new HostRun().Edit(NpcData + file, text => Mistake(text, mistake)).Run("quit");
        // The escaped file name must follow "NPC initialization stopped:", then a word and a
        // sentence ending in a full stop.
        Assert.Matches(@"NPC initialization stopped: .*" + file.Replace(".", @"\.") + @": \S+ .+\.", output);
        Assert.DoesNotContain("Validated all four configuration files", output);
        // No REGISTERED line at all means the plugin stopped before registering any prefab.
        Assert.DoesNotContain("REGISTERED", output);
    }

    private static string Mistake(string text, string mistake)
    {
        // Parses the file as JSON and alters one field per mistake. Any mistake text not matched
        // above falls to the last branch, which puts a PrimeSwimmer as the first resident of
        // PrimeSwampHut1.
        var json = Newtonsoft.Json.Linq.JObject.Parse(text);
        if (mistake == "a profession without health") json["Professions"][0]["Health"] = 0;
        else if (mistake == "a colour channel above one") json["Skin"][0]["R"] = 1.5;
        else if (mistake == "a pool with 14 lines") ((Newtonsoft.Json.Linq.JArray)json["Pools"][0]["Lines"]).RemoveAt(0);
        else if (mistake == "an unknown profession") json["Locations"][0]["Residents"][0]["Prefab"] = "PrimeBaker";
        else json["Locations"].First(l => (string)l["Location"] == "PrimeSwampHut1")["Residents"][0]["Prefab"] = "PrimeSwimmer";
        return json.ToString();
    }

    [Theory]
    [InlineData("PrimeScenery.json", "[\"Rock_3\", \"Rock_3\"]", "Invalid Prime scenery catalog")]
    [InlineData("PrimeMusic.json", "[]", "Empty Prime music catalog")]
    [InlineData("PrimeMusic.json", "[{ \"name\": \"morning\", \"clips\": [\"morning\"], \"volume\": -1 }]", "Invalid/duplicate Prime music setting")]
    public void InvalidRevivalDataStopsItsStart(string file, string text, string message)
    {
        // The whole file is replaced by the given text. The NPC plugin still registers, so a
        // Revival data fault stops only that plugin.
        var output = new HostRun().Edit(RevivalData + file, _ => text).Run("quit");
        Assert.Contains(message, output);
        Assert.DoesNotContain("0.1.14: restored Swamp generation waits", output);
        Assert.Contains("REGISTERED PrimeFarmer", output);
    }

    [Fact]
    public void MissingMusicClipKeepsTheNativeTable()
    {
        // Pointing the morning entry at a clip the game lacks must keep the native table and name
        // the entry.
        var output = new HostRun().Edit(RevivalData + "PrimeMusic.json", text => text.Replace("\"clips\": [\"morning\"]", "\"clips\": [\"dawn_of_nothing\"]")).Run("quit");
        Assert.Contains("PRIME_MUSIC_MISSING native clips for morning", output);
        Assert.DoesNotContain("PRIME_MUSIC_READY", output);
    }

    [Fact]
    public void MissingSceneryBlocksReadiness()
    {
        // Referencing a prefab that does not exist must name it in the log and hold back
        // readiness.
        var output = new HostRun().Edit(RevivalData + "PrimeScenery.json", text => text.Replace("\"Rock_3\"", "\"Rock_Nowhere\"")).Run("quit");
        Assert.Contains("PRIME_SCENERY_MISSING Rock_Nowhere", output);
        Assert.DoesNotContain("PRIME_SCENERY_READY", output);
    }
}
