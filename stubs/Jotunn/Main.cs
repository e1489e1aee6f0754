// Stand-in for the mod library: the library's plugin, its hook into the game's prefab registry, and its small utility types.
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public static Main Instance;
        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            harmony = new Harmony(ModGuid);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                prefix: new HarmonyMethod(typeof(Main), nameof(SceneAwakePrefix)),
                postfix: new HarmonyMethod(typeof(Main), nameof(SceneAwakePostfix)));
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            if (Instance == this) Instance = null;
        }

        // Runs before the scene indexes its prefabs: the game's prefab catalogue exists, the custom prefabs are not added yet.
        public static void SceneAwakePrefix() => PrefabManager.Instance.VanillaPrefabsAvailable();

        // Runs after the scene's own Awake: adds the custom prefabs to it, then tells the listeners.
        public static void SceneAwakePostfix(ZNetScene __instance) => PrefabManager.Instance.RegisterToScene(__instance);
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab { }
}

namespace Jotunn.Configs
{
    public class PrefabConfig { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion;
        }
    }
}
