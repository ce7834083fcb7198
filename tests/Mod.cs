using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

// The mod, Time and the managers are static: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Loads RidingCrop as the example does, into a fresh world, with the test's own config file and bundle.
static class Mod
{
    public const string Guid = "com.velvemex.RidingCrop";
    public static readonly string BundlePath = Path.Combine(AppContext.BaseDirectory, "ridingcrop");
    public static readonly string Placeholder = File.ReadAllText(BundlePath);
    public static BaseUnityPlugin Plugin;

    // Returns what the load logged; the placeholder bundle is put back afterwards.
    public static string Load(string config = "", string bundle = null)
    {
        foreach (GameObject old in Resources.FindObjectsOfTypeAll<GameObject>()) UnityEngine.Object.DestroyImmediate(old);
        Jotunn.Main.Reset();
        new Harmony(Guid).UnpatchAll(Guid);
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Guid + ".cfg"), config);
        if (bundle != null) File.WriteAllText(BundlePath, bundle);
        try
        {
            return Capture(() =>
            {
                Host.BuildVanillaWorld();
                Plugin = Host.LoadPlugins().GetComponent<BaseUnityPlugin>();
                PrefabManager.InvokeOnVanillaPrefabsAvailable();
            });
        }
        finally
        {
            File.WriteAllText(BundlePath, Placeholder);
        }
    }

    public static string Capture(Action action)
    {
        StringWriter log = new StringWriter();
        TextWriter stdout = Console.Out;
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(stdout); }
        return log.ToString();
    }

    // The placeholder bundle less the lines that start with `drop`, plus the extra lines.
    public static string Bundle(string drop, params string[] extra) =>
        string.Join("\n", Placeholder.Split('\n').Where(line => !line.StartsWith(drop)).Concat(extra));

    public static ItemDrop.ItemData.SharedData Shared(string crop) => ItemManager.Instance.GetItem(crop).ItemDrop.m_itemData.m_shared;

    public static int Prefixes() =>
        Harmony.GetPatchInfo(AccessTools.Method(typeof(EffectList), "Create"))?.Prefixes.Count(p => p.owner == Guid) ?? 0;
}
