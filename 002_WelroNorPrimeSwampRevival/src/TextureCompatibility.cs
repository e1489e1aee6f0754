using System.Collections.Generic;
using System.IO;
using HarmonyLib;

namespace WelroNor.PrimeSwampRevival;

/// <summary>
/// With the texture mod loaded, its texture search also finds the textures shipped in this
/// plugin's package folder: the mod's own directory check and listing are answered by
/// PackagedTextureSearch. Without the mod nothing is patched.
/// </summary>
internal static class TextureCompatibility
{
    private static readonly string Packaged = PackagedTextureSearch.Resolve(typeof(TextureCompatibility).Assembly.Location);
    internal static void Install(Harmony harmony)
    {
        var plugin = AccessTools.TypeByName("CustomTextures.BepInExPlugin");
        if (plugin == null) return;
        harmony.Patch(AccessTools.Method(plugin, "LoadCustomTextures"), transpiler: new HarmonyMethod(typeof(TextureCompatibility), nameof(Transpiler)));
    }
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var exists = AccessTools.Method(typeof(Directory), nameof(Directory.Exists), new[] { typeof(string) });
        var files = AccessTools.Method(typeof(Directory), nameof(Directory.GetFiles), new[] { typeof(string), typeof(string), typeof(SearchOption) });
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(exists)) instruction.operand = AccessTools.Method(typeof(TextureCompatibility), nameof(Exists));
            else if (instruction.Calls(files)) instruction.operand = AccessTools.Method(typeof(TextureCompatibility), nameof(Files));
            yield return instruction;
        }
    }
    private static bool Exists(string native) => PackagedTextureSearch.Exists(native, Packaged);
    private static string[] Files(string native, string pattern, SearchOption option) => PackagedTextureSearch.Files(native, pattern, option, Packaged);
}
