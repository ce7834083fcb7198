/*
 * Adds a family of seven riding-crop weapons to Valheim through BepInEx and Jotunn. Each crop is
 * cloned from the vanilla Club prefab and reskinned with a mesh, textures and sounds loaded from
 * an asset bundle next to the DLL. Awake binds the config, loads the bundle, registers the crop
 * skill and applies the assembly's Harmony patches, then waits for Jotunn's vanilla-prefabs event
 * to create the items. For each entry in Tiers, AddTier swaps the visuals, sets stats from the
 * entry's array index, attaches a bleed effect, rewires the swing and hit sounds and renders an
 * icon. The sound prefabs are built once and reused by every later crop, and the static fields
 * expose them to other code. The visual holders of all tiers are collected and then positioned
 * together in a single pass at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RidingCrop
{
    /// <summary>
    /// Jotunn's network compatibility check makes the server and every client need this mod, with
    /// versions matching up to the minor number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)] // Jotunn
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class RidingCropPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Besides identifying the plugin, this id names the Harmony instance, and LogPatchStatus
        /// uses it to find this plugin's own prefixes.
        /// </summary>
        public const string PluginGuid = "com.velvemex.RidingCrop";
        public const string PluginName = "RidingCrop";
        public const string PluginVersion = "1.0.0";

        // Vanilla prefab every crop is cloned from.
        private const string VanillaBasePrefab = "Club";

        // Asset bundle file, loaded from the plugin's folder.
        private const string BundleFileName = "ridingcrop";

        // Parts of the sound clip names in the bundle.
        private const string WhooshClipKey = "whoosh";
        /// <summary>
        /// Clips are matched by a case-insensitive substring of their name, and the first match in
        /// bundle order is used.
        /// </summary>
        private const string SlapClipKey = "slap";

        // Balance shared by every tier; each tier grows from these by its index.
        private const float BaseBluntDamage = 20f;
        /// <summary>
        /// Bleed damage at tier 0; later tiers compound it with BleedGrowthPerTier.
        /// </summary>
        private const float BaseBleedDamagePerSecond = 10f;
        private const float BleedDurationSeconds = 5f;
        /// <summary>
        /// Growth compounds per tier, so blunt is BaseBluntDamage * 1.4^index. For example, tier 1
        /// gets 28 and tier 6 gets about 150.6.
        /// </summary>
        private const float DamageGrowthPerTier = 0.4f;
        /// <summary>
        /// Bleed compounds the same way: 10 * 1.25^index, which gives 12.5/s at tier 1 and about
        /// 38.1/s at tier 6.
        /// </summary>
        private const float BleedGrowthPerTier = 0.25f;
        private const float ParryBonus = 2f;
        /// <summary>
        /// Damage multiplier for the last hit of the attack chain, the same for every tier.
        /// </summary>
        private const float LastChainDamageMultiplier = 2f;
        private const float BaseDurability = 200f;
        /// <summary>
        /// Durability grows linearly: 200 + 50 * index, which gives 500 at tier 6.
        /// </summary>
        private const float DurabilityStepPerTier = 50f;
        /// <summary>
        /// The upgrade bonus is a fixed share of the tier-0 base and does not depend on the tier:
        /// 20 * 0.3 = 6 blunt per quality level for every crop.
        /// </summary>
        private const float UpgradeBluntFractionOfBase = 0.3f;
        /// <summary>
        /// Every crop gains 200 * 0.2 = 40 durability per quality level.
        /// </summary>
        private const float UpgradeDurabilityFractionOfBase = 0.2f;
        /// <summary>
        /// Quality runs from 1 to 4, so there are three upgrade steps. At full quality tier 0
        /// reaches 20 + 6 * 3 = 38 blunt.
        /// </summary>
        private const int MaxQuality = 4;

        // RequirementConfig(item, amount, amountPerLevel, recover): each upgrade
        // level asks for about half the crafting amount, at least one.
        private static RequirementConfig Req(string item, int amount) =>
            new RequirementConfig(item, amount, Mathf.Max(1, (amount + 1) / 2), true);

        /// <summary>
        /// Holds the recipe and look of one crop. Its combat numbers are not stored here; they come
        /// from its position in Tiers.
        /// </summary>
        private sealed class Tier
        {
            public readonly string PrefabName;
            public readonly string DisplayName;
            public readonly string Description;
            /// <summary>
            /// Must match a texture name in the bundle (case-insensitive). A tier whose albedo is
            /// missing is skipped entirely.
            /// </summary>
            public readonly string AlbedoName;
            public readonly string Station;
            public readonly int StationLevel;
            /// <summary>
            /// The amount per upgrade level comes from Req: 10 needs 5 per level, 5 needs 3, and 2
            /// needs 1, because (amount + 1) / 2 rounds up and Mathf.Max keeps it at least 1.
            /// </summary>
            public readonly RequirementConfig[] Requirements;

            public Tier(string prefabName, string displayName, string description,
                string albedoName, string station, int stationLevel,
                params RequirementConfig[] requirements)
            {
                PrefabName = prefabName;
                DisplayName = displayName;
                Description = description;
                AlbedoName = albedoName;
                Station = station;
                StationLevel = stationLevel;
                Requirements = requirements;
            }
        }

        // One crop per tier. A tier's position in this array is its index in
        // the balance tables below and drives its damage, bleed and durability.
        // The prefab names identify the items, so they must stay as they are.
        private static readonly Tier[] Tiers =
        {
            new Tier("RidingCrop", "Do I boar you?",
                "A slim leather-wrapped riding crop with a gold-capped handle. It stings.",
                "crop_Albedo", CraftingStations.Workbench, 1,
                Req("LeatherScraps", 10), Req("Resin", 2), Req("Wood", 5)),
            new Tier("RidingCrop_V1", "Dear, oh deer!",
                "A scarlet-wrapped riding crop with black fittings and a white-bound collar. Hits harder than the crop before it.",
                "crop_Albedo_V1", CraftingStations.Workbench, 2,
                Req("DeerHide", 10), Req("Bronze", 2), Req("FineWood", 5)),
            new Tier("RidingCrop_V3", "Bear with me!",
                "A black riding crop with red fittings and a red-bound collar. Hits harder than the crop before it.",
                "crop_Albedo_V3", CraftingStations.Forge, 1,
                Req("BjornHide", 10), Req("SurtlingCore", 2), Req("RoundLog", 5)),
            new Tier("RidingCrop_V4", "Howl yeah!",
                "A white riding crop with black fittings and a black-bound collar. Hits harder than the crop before it.",
                "crop_Albedo_V4", CraftingStations.Forge, 2,
                Req("WolfPelt", 10), Req("Obsidian", 2), Req("FineWood", 5)),
            new Tier("RidingCrop_V6", "Loxy Poxy",
                "A burnt-orange riding crop with black fittings and a black-bound collar. Hits harder than the crop before it.",
                "crop_Albedo_V6", CraftingStations.Forge, 3,
                Req("LoxPelt", 10), Req("Tar", 2), Req("ElderBark", 5)),
            new Tier("RidingCrop_V2", "Askvin worthy",
                "A deep green riding crop with black fittings and a black-bound collar. Hits harder than the crop before it.",
                "crop_Albedo_V2", CraftingStations.BlackForge, 1,
                Req("AskHide", 10), Req("CharredBone", 2), Req("Blackwood", 5)),
            new Tier("RidingCrop_V5", "Seal the deal!",
                "A weathered, bone-grey riding crop with brown fittings and a brown-bound collar. The finest of the family.",
                "crop_Albedo_V5", CraftingStations.BlackForge, 2,
                Req("MooseHide", 10), Req("SealHide", 2), Req("Frostwood", 5)),
        };

        // Stagger damage per hit, by tier.
        private static readonly float[] Stagger = { 12, 25, 35, 55, 95, 125, 150 };

        // Push force per hit, by tier: 30, then 60-100 capped at 100.
        private static readonly float[] Knockback = { 30, 60, 80, 100, 100, 100, 100 };

        // Stamina per swing, by tier: 6, 8, 10, 12, 14, 16, 18.
        private static readonly float[] Stamina = { 6, 8, 10, 12, 14, 16, 18 };

        // Block armor, by tier.
        private static readonly float[] BlockArmor = { 3, 12, 21, 30, 39, 57, 66 };

        // Deflection force while blocking, by tier.
        private static readonly float[] BlockForce = { 20, 30, 30, 30, 30, 30, 30 };

        /// <summary>
        /// Set first thing in Awake. The static Dbg and Log helpers reach the logger and config
        /// through it and do nothing while it is null.
        /// </summary>
        internal static RidingCropPlugin Instance;

        // The crops' own sound prefabs, for the patches.
        internal static GameObject SlapPrefab;
        /// <summary>
        /// Both stay null until the first crop registration prepares the sounds. Either one stays
        /// null for good if its clip or the vanilla template is missing.
        /// </summary>
        internal static GameObject WhooshPrefab;

        /// <summary>
        /// These sound entries are only bound when the mod is enabled, so they stay null on the
        /// disabled path.
        /// </summary>
        private ConfigEntry<float> _whooshVolume;
        private ConfigEntry<float> _slapVolume;
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<bool> _debugLogging;
        /// <summary>
        /// Read in CreateSoundPrefab, and only for the slap (the prefab built with critical =
        /// true).
        /// </summary>
        private ConfigEntry<bool> _normalizeSlap;
        private ConfigEntry<bool> _replaceVanillaSounds;

        private Mesh _mesh;
        /// <summary>
        /// Keyed case-insensitively, so a tier's AlbedoName matches the bundle texture whatever its
        /// letter case.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _albedos = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        private Texture2D _normal;
        private Texture2D _metalGloss;
        private AudioClip _whooshClip;
        private AudioClip _slapClip;
        /// <summary>
        /// Set before any sound work starts, so a failed preparation is not retried for the crops
        /// registered later.
        /// </summary>
        private bool _soundsReady;
        private GameObject _whooshPrefab;
        private GameObject _slapPrefab;
        /// <summary>
        /// Collects the visual holders of every tier, so ApplyAlignment can set their transforms in
        /// one pass once all tiers exist.
        /// </summary>
        private readonly List<Transform> _visuals = new List<Transform>();
        /// <summary>
        /// Holds only the crops that reached AddItem. Its count is compared with Tiers.Length to
        /// report an incomplete family.
        /// </summary>
        private readonly List<CustomItem> _items = new List<CustomItem>();

        // The family's own weapon skill ("RidingCrop").
        private SkillConfig _skillConfig;
        /// <summary>
        /// Skills.SkillType.None means registration failed. In that case AddTier leaves the cloned
        /// Club's skill type in place.
        /// </summary>
        private Skills.SkillType _skillType;

        private void Awake()
        {
            Instance = this;

            // Enabled and DebugLogging are bound before the early return, so both appear in the
            // config file even while the mod is off.
            _enabled = Config.Bind("General", "Enabled", true,
                "Master switch. true = the mod adds the Riding Crops, their skill and their sounds. " +
                "false = the mod does nothing at all (no items, no skill, no patches). Needs a game restart. " +
                "Note: while it is off, Riding Crop items are unknown to the game, so keep it on for any world " +
                "or character that uses them, and use the same value as the server.");
            _debugLogging = Config.Bind("General", "DebugLogging", false,
                "true = write extra detail to the BepInEx log (asset bundle contents, every crop's stats, " +
                "recipes and stations, sound setup, and every whoosh / slap / bleed event). " +
                "Can be changed while the game runs. For troubleshooting only.");

            // When disabled, nothing is patched, loaded or subscribed, and the sound entries are
            // never bound.
            if (!_enabled.Value)
            {
                Logger.LogInfo($"{PluginName} {PluginVersion} is disabled (General > Enabled = false in {Config.ConfigFilePath}). Nothing was added.");
                return;
            }

            // The 0-1 range is enforced by the config system. The value is read once, when the
            // sound prefab is built.
            _whooshVolume = Config.Bind("Sound", "WhooshVolume", 1f,
                new ConfigDescription("Volume of the swing (whoosh) sound. Needs a game restart.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _slapVolume = Config.Bind("Sound", "SlapVolume", 1f,
                new ConfigDescription("Volume of the slap sound when the crop hits something. Needs a game restart.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _replaceVanillaSounds = Config.Bind("Sound", "ReplaceVanillaSounds", true,
                "true = the crops only make their own swing/hit sounds. false = the Club's sounds play as well. Needs a game restart.");
            _normalizeSlap = Config.Bind("Sound", "SlapNormalize", true,
                "true = when the game starts, cut the quiet lead-in from the start of the slap sound " +
                "so the impact is heard the moment you hit (the slap file has roughly 50-70 ms of build-up " +
                "before the impact, which made it arrive late), and raise the sound to the loudest level its " +
                "data allows. false = use the sound exactly as it is in the asset bundle. Needs a game restart.");

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded. Debug logging is " +
                      $"{(_debugLogging.Value ? "ON" : "OFF")} (General > DebugLogging in {Config.ConfigFilePath}).");

            // A failed bundle load returns before the Harmony patching and the event subscription,
            // so no items and no patches are added.
            if (!LoadAssetBundle())
            {
                Logger.LogError("Riding Crop was NOT added because its asset bundle could not be loaded.");
                return;
            }

            // Register the family's own skill before the crops are added, so
            // each crop can be given it.
            RegisterSkill();

            // The Harmony id is the plugin GUID. PatchAll applies every Harmony patch class in
            // this assembly.
            Harmony harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(RidingCropPlugin).Assembly);
            LogPatchStatus();

            // Item creation waits for this Jotunn event because the Club prefab has to exist
            // before it can be cloned. AddRidingCrops unsubscribes itself so it runs only once.
            PrefabManager.OnVanillaPrefabsAvailable += AddRidingCrops;
        }

        private void LogPatchStatus()
        {
            try
            {
                // Counts the Harmony prefixes on EffectList.Create whose owner is this plugin's
                // GUID. Success is reported only through debug logging, while absence always
                // produces a warning.
                System.Reflection.MethodInfo target = AccessTools.Method(typeof(EffectList), nameof(EffectList.Create));
                Patches info = target != null ? Harmony.GetPatchInfo(target) : null;
                int count = info == null ? 0 : info.Prefixes.Count(p => p.owner == PluginGuid);
                if (count > 0)
                {
                    Dbg($"Harmony patch on EffectList.Create is installed ({count} prefix).");
                }
                else
                {
                    Logger.LogWarning("Harmony patch on EffectList.Create is NOT installed - the slap-once-per-swing handling and its debug lines will not work.");
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Could not check the Harmony patch status: {e.Message}");
            }
        }

        // --- Config ----------------------------------------------------------

        internal static bool DebugLogging =>
             Instance != null && Instance._debugLogging != null && Instance._debugLogging.Value;

        internal static void Dbg(string message)
        {
            // The message string is built by the caller even when debug logging is off; only the
            // write is skipped.
            if (DebugLogging) Instance.Logger.LogInfo("[debug] " + message);
        }

        // --- Asset bundle ----------------------------------------------------

        private bool LoadAssetBundle()
        {
            // Info.Location is the plugin DLL's path, so the bundle must sit next to the DLL under
            // the file name in BundleFileName.
            string bundlePath = Path.Combine(Path.GetDirectoryName(Info.Location), BundleFileName);
            if (!File.Exists(bundlePath))
            {
                Logger.LogError($"Asset bundle file not found: {bundlePath}  (it must sit in the same folder as the DLL)");
                return false;
            }

            AssetBundle bundle = AssetUtils.LoadAssetBundle(bundlePath);
            if (bundle == null)
            {
                Logger.LogError($"Unity could not load the asset bundle {bundlePath}. " +
                    "Most common cause: it was built with a different Unity version than Valheim uses.");
                return false;
            }

            try
            {
                // Only the first mesh in the bundle is used, for every tier.
                _mesh = bundle.LoadAllAssets<Mesh>().FirstOrDefault();

                Texture2D[] textures = bundle.LoadAllAssets<Texture2D>();
                // One albedo per crop, matched by name: the bundle holds one
                // Albedo texture for each tier in Tiers.
                foreach (Texture2D tex in textures)
                {
                    // Every texture whose name contains "Albedo" is stored. A later texture with
                    // the same name, compared case-insensitively, overwrites the earlier one.
                    if (tex.name.IndexOf("Albedo", StringComparison.OrdinalIgnoreCase) >= 0)
                        _albedos[tex.name] = tex;
                }
                // The normal map and the metal/gloss map are shared by all tiers. Each is the
                // first texture whose name contains the key, and either may stay null.
                _normal = textures.FirstOrDefault(t => t.name.IndexOf("Normal", StringComparison.OrdinalIgnoreCase) >= 0);
                _metalGloss = textures.FirstOrDefault(t => t.name.IndexOf("MetalGloss", StringComparison.OrdinalIgnoreCase) >= 0);
                AudioClip[] clips = bundle.LoadAllAssets<AudioClip>();
                _whooshClip = clips.FirstOrDefault(c => c.name.IndexOf(WhooshClipKey, StringComparison.OrdinalIgnoreCase) >= 0);
                _slapClip = clips.FirstOrDefault(c => c.name.IndexOf(SlapClipKey, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch (Exception e)
            {
                // An exception here still lets the method finish. Whatever assets were read before
                // it stay assigned, and the return value decides from those.
                Logger.LogError($"Exception while reading the asset bundle: {e}");
            }
            finally
            {
                // The loaded assets stay alive; only the bundle itself goes.
                bundle.Unload(false);
            }

            Dbg($"Bundle contents -> mesh: {_mesh?.name ?? "MISSING"}, " +
                  $"albedo textures: {string.Join(", ", _albedos.Keys.OrderBy(k => k))}, " +
                  $"normal: {_normal?.name ?? "MISSING"}, metal/gloss: {_metalGloss?.name ?? "MISSING"}");
            // Reports each tier whose albedo is missing. AddTier later skips those tiers.
            foreach (Tier tier in Tiers)
            {
                if (!_albedos.ContainsKey(tier.AlbedoName))
                    Logger.LogError($"Texture '{tier.AlbedoName}' for '{tier.PrefabName}' is MISSING from the bundle (rebuild it in Unity: Valheim > Build Riding Crop Bundle). That crop will NOT be added.");
            }
            Dbg($"Bundle sounds -> whoosh: {_whooshClip?.name ?? "MISSING"}, slap: {_slapClip?.name ?? "MISSING"}");
            if (_whooshClip == null || _slapClip == null)
                Logger.LogWarning("A sound clip is missing from the bundle (rebuild it in Unity: Valheim > Build Riding Crop Bundle). The crops will work, but without their own sound for the missing clip.");

            // Succeeds with a mesh and at least one albedo, even if some tiers lack theirs.
            // Missing normal, metal/gloss or sound assets do not fail the load.
            return _mesh != null && _albedos.Count > 0;
        }

        // --- Items -----------------------------------------------------------

        private void AddRidingCrops()
        {
            // Unsubscribing first keeps a repeated event from cloning the family a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddRidingCrops;

            // One pass per crop, in tier order.
            for (int i = 0; i < Tiers.Length; i++)
            {
                // Each tier is isolated, so an exception in one crop is logged and the remaining
                // tiers are still added.
                try
                {
                    AddTier(Tiers[i], i);
                }
                catch (Exception e)
                {
                    Logger.LogError($"Could not add '{Tiers[i].PrefabName}': {e}");
                }
            }

            // Runs after every tier, so it positions the holders of all crops that got visuals.
            ApplyAlignment();

            if (_items.Count < Tiers.Length)
                Logger.LogError($"Riding Crop family INCOMPLETE: only {_items.Count} of {Tiers.Length} item(s) registered. See the errors above.");
            else
                Logger.LogInfo($"Riding Crop family registered: {_items.Count} of {Tiers.Length} item(s).");
        }

        /// <summary>
        /// Order matters here. Visuals come first because the icon source looks up the visual
        /// holder. The skill and balance are set before sounds and registration, and the icon comes
        /// last so it can also be handed to the bleed effect and the skill.
        /// </summary>
        private void AddTier(Tier tier, int index)
        {
            // Skipped tiers add nothing to _items, so AddRidingCrops reports the family as
            // incomplete.
            if (!_albedos.ContainsKey(tier.AlbedoName))
            {
                // Registering it anyway would leave it with the Club's look -
                // the visuals step also bails out on a missing texture.
                Logger.LogError($"Skipping '{tier.PrefabName}' (tier {index}): texture '{tier.AlbedoName}' is not in the asset bundle.");
                return;
            }

            ItemConfig config = new ItemConfig
            {
                Name = tier.DisplayName,
                Description = tier.Description,
                CraftingStation = tier.Station,
                MinStationLevel = tier.StationLevel,
                Requirements = tier.Requirements,
            };

            // Jotunn clones the vanilla Club under the tier's prefab name and applies the recipe
            // from the ItemConfig.
            CustomItem item = new CustomItem(tier.PrefabName, VanillaBasePrefab, config);
            if (item.ItemPrefab == null)
            {
                Logger.LogError($"Could not clone vanilla prefab '{VanillaBasePrefab}'. '{tier.PrefabName}' not added.");
                return;
            }

            ApplyVisuals(item.ItemPrefab, tier);
            Dbg($"'{tier.PrefabName}': station {tier.Station} level {tier.StationLevel} (quality 1), " +
                  $"ingredients: {string.Join(", ", tier.Requirements.Select(r => $"{r.Amount} {r.Item} (+{r.AmountPerLevel}/upgrade)"))}");

            // Give the crop the family's skill when it was registered.
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            if (_skillType != Skills.SkillType.None) shared.m_skillType = _skillType;

            // Returns the bleed effect (or null), so the rendered icon can be given to it as well.
            SE_RidingCropBleed bleed = ApplyBalance(shared, tier, index);

            ApplySounds(shared);

            ItemManager.Instance.AddItem(item);
            _items.Add(item);

            // Icon last: rendered from a bare copy of the crop's mesh. If the
            // copy cannot be made or rendered, the item keeps the cloned Club's icon.
            GameObject iconSource = null;
            try
            {
                // Falls back to the item prefab itself when no bare copy can be made. The finally
                // block only destroys the temporary copy, never the item prefab.
                iconSource = CreateIconSource(item.ItemPrefab) ?? item.ItemPrefab;
                // The icon is 128x128, tilted 45 degrees around Z. UseCache is off, so each crop
                // gets a fresh render.
                Sprite icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(iconSource)
                {
                    Width = 128,
                    Height = 128,
                    Rotation = Quaternion.Euler(0f, 0f, IconTiltDegrees),
                    UseCache = false,
                });
                if (icon != null)
                {
                    shared.m_icons = new[] { icon };
                    if (bleed != null) bleed.m_icon = icon;
                    // Only the first crop whose icon renders sets the skill's icon; later crops
                    // leave it as it is.
                    if (_skillConfig != null && _skillConfig.Icon == null) _skillConfig.Icon = icon;
                    Dbg($"'{tier.PrefabName}' icon rendered (tilt {IconTiltDegrees} degrees).");
                }
                else
                {
                    Logger.LogWarning($"Icon render returned nothing; '{tier.PrefabName}' keeps the Club's icon.");
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Icon render failed; '{tier.PrefabName}' keeps the Club's icon. {e.Message}");
            }
            finally
            {
                if (iconSource != null && iconSource != item.ItemPrefab) GameObject.DestroyImmediate(iconSource);
            }
            Dbg($"'{tier.DisplayName}' ({tier.PrefabName}) registered as tier {index}.");
        }

        // --- Icon ------------------------------------------------------------

        // A bare object carrying the crop's mesh and material that the icon
        // render points at. Null on any problem - the caller falls back to the
        // registered item.
        private GameObject CreateIconSource(GameObject itemPrefab)
        {
            // Looks for the holder that ApplyVisuals names "RidingCropVisual". Without it, for
            // example when visuals were not applied, the caller falls back to the item prefab.
            MeshRenderer visual = itemPrefab.GetComponentsInChildren<MeshRenderer>(true)
                .FirstOrDefault(r => r.gameObject.name == "RidingCropVisual");
            if (visual == null || _mesh == null) return null;

            // The holder gets only a mesh and a material, so the render sees the crop's model
            // without the Club's other components. AddTier destroys it after rendering.
            GameObject holder = new GameObject("RidingCropIconSource");
            holder.AddComponent<MeshFilter>().sharedMesh = _mesh;
            holder.AddComponent<MeshRenderer>().sharedMaterial = visual.sharedMaterial;
            return holder;
        }

        // --- Balance ---------------------------------------------------------

        private SE_RidingCropBleed ApplyBalance(ItemDrop.ItemData.SharedData shared, Tier tier, int index)
        {
            // Tier index drives the compounding growth. For tier 2: blunt 20 * 1.4^2 = 39.2, bleed
            // 10 * 1.25^2 = 15.6/s, durability 200 + 100 = 300.
            float blunt = BaseBluntDamage * Mathf.Pow(1f + DamageGrowthPerTier, index);
            float bleedPerSecond = BaseBleedDamagePerSecond * Mathf.Pow(1f + BleedGrowthPerTier, index);
            float durability = BaseDurability + DurabilityStepPerTier * index;
            // The Club's values are read before they are overwritten, only so the debug line can
            // show them for comparison.
            float clubBlunt = shared.m_damages.m_blunt;
            float bluntPerLevel = BaseBluntDamage * UpgradeBluntFractionOfBase;
            // Replacing the whole DamageTypes leaves blunt as the only damage type the Club had
            // that the crop keeps.
            shared.m_damages = new HitData.DamageTypes { m_blunt = blunt };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = bluntPerLevel };
            shared.m_maxQuality = MaxQuality;

            float clubDurability = shared.m_maxDurability;
            float durabilityPerLevel = BaseDurability * UpgradeDurabilityFractionOfBase;
            shared.m_maxDurability = durability;
            shared.m_durabilityPerLevel = durabilityPerLevel;

            // The Club's secondary attack is dropped.
            shared.m_secondaryAttack = new Attack();
            shared.m_attack.m_attackStamina = Stamina[index];
            // The stagger table holds target stagger per hit, so dividing by blunt turns it into a
            // multiplier. Tier 0 gives 12 / 20 = 0.6, and tier 1 gives 25 / 28 ≈ 0.89.
            shared.m_attack.m_staggerMultiplier = Stagger[index] / blunt;
            shared.m_attack.m_lastChainDamageMultiplier = LastChainDamageMultiplier;
            shared.m_attackForce = Knockback[index];
            shared.m_blockPower = BlockArmor[index];
            shared.m_timedBlockBonus = ParryBonus;
            shared.m_deflectionForce = BlockForce[index];

            SE_RidingCropBleed bleed = null;
            // bleedPerSecond is always positive with the current constants. The check only matters
            // if the base or growth is set to zero or below.
            if (bleedPerSecond > 0f)
            {
                bleed = CreateBleed(tier, bleedPerSecond);
                if (bleed != null)
                {
                    shared.m_attackStatusEffect = bleed;
                    // A chance of 1 applies the bleed on every hit.
                    shared.m_attackStatusEffectChance = 1f;
                }
            }

            Dbg($"'{tier.PrefabName}': blunt {blunt:0.#} (Club {clubBlunt:0.#}), bleed {bleedPerSecond:0.#}/s for {BleedDurationSeconds:0.#}s, " +
                  $"+{bluntPerLevel:0.#} blunt per upgrade level (max quality {MaxQuality}: {blunt + bluntPerLevel * (MaxQuality - 1):0.#}), " +
                  $"+{durabilityPerLevel:0.#} durability per upgrade level (max quality {MaxQuality}: {durability + durabilityPerLevel * (MaxQuality - 1):0.#}), " +
                  $"stagger {Stagger[index]:0.#}, knockback {Knockback[index]:0.#}, stamina {Stamina[index]:0.#}, block armor {BlockArmor[index]:0.#}, " +
                  $"parry x{ParryBonus:0.#}, block force {BlockForce[index]:0.#}, durability {durability:0.#} (Club {clubDurability:0.#}).");
            return bleed;
        }

        private SE_RidingCropBleed CreateBleed(Tier tier, float damagePerSecond)
        {
            try
            {
                // Each tier gets its own instance and its own name, so each crop bleeds at its own
                // rate.
                SE_RidingCropBleed bleed = ScriptableObject.CreateInstance<SE_RidingCropBleed>();
                bleed.name = "SE_" + tier.PrefabName + "_Bleed";
                bleed.Configure(damagePerSecond, BleedDurationSeconds);
                bleed.m_name = "Bleeding";
                bleed.m_tooltip = $"Bleeding: {damagePerSecond:0.#} damage per second for {BleedDurationSeconds:0.#} seconds.";
                // If Jotunn rejects the effect, null is returned and the item keeps no attack
                // status effect.
                if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(bleed, false)))
                {
                    Logger.LogWarning($"Jotunn did not accept the bleed effect '{bleed.name}'; '{tier.PrefabName}' will not make targets bleed.");
                    return null;
                }
                return bleed;
            }
            catch (Exception e)
            {
                Logger.LogError($"Could not create the bleed effect for '{tier.PrefabName}': {e}");
                return null;
            }
        }

        // --- Family skill ----------------------------------------------------

        // The skill every crop trains.
        private const string SkillIdentifier = "com.velvemex.ridingcrop.ridingcrop";
        /// <summary>
        /// The skill's display name, also used in log lines.
        /// </summary>
        private const string SkillName = "RidingCrop";

        private void RegisterSkill()
        {
            try
            {
                // Runs in Awake, before the vanilla prefabs event, so the skill type is already
                // known when AddTier assigns it.
                _skillConfig = new SkillConfig
                {
                    Identifier = SkillIdentifier,
                    Name = SkillName,
                    Description = "Skill with the riding crop. The higher it is, the harder the crop hits.",
                    IncreaseStep = 1f,
                };
                _skillType = SkillManager.Instance.AddSkill(_skillConfig);
                Dbg($"Skill '{SkillName}' registered (id {(int)_skillType}).");
            }
            catch (Exception e)
            {
                // Failure resets both fields. AddTier then keeps the Club's skill type, and no
                // crop icon is given to a skill.
                Logger.LogError($"Could not register the '{SkillName}' skill; the crops will use the Clubs skill. {e.Message}");
                _skillConfig = null;
                _skillType = Skills.SkillType.None;
            }
        }

        // --- Sounds ----------------------------------------------------------

        // Prepared once, on the first crop registration; every later crop
        // reuses the same sound prefabs.
        private void PrepareSounds(ItemDrop.ItemData.SharedData shared)
        {
            if (_soundsReady) return;
            _soundsReady = true;

            // With no clips at all, nothing is built and both static prefab fields stay null.
            if (_whooshClip == null && _slapClip == null) return;

            // These logs describe the first crop's cloned Club effect lists before any sound
            // changes. They help explain where the whoosh and slap end up.
            LogEffects("m_startEffect", shared.m_startEffect);
            LogEffects("m_triggerEffect", shared.m_triggerEffect);
            LogEffects("m_hitEffect", shared.m_hitEffect);
            LogEffects("m_hitTerrainEffect", shared.m_hitTerrainEffect);

            GameObject template = FindSoundTemplate(shared);
            if (template == null)
            {
                Logger.LogWarning("No vanilla sound prefab found to copy; the crops keep the Club's sounds.");
                return;
            }
            Dbg($"Using vanilla sound prefab '{template.name}' as the template for the crops' sounds.");

            // Volume comes from the config and the gain is the fixed SoundGain. critical = false
            // for the whoosh, so it gets no normalizing or priority changes.
            if (_whooshClip != null)
                _whooshPrefab = CreateSoundPrefab("sfx_ridingcrop_whoosh", template, _whooshClip, _whooshVolume.Value, SoundGain, false);
            if (_slapClip != null)
                _slapPrefab = CreateSoundPrefab("sfx_ridingcrop_slap", template, _slapClip, _slapVolume.Value, SoundGain, true);

            // Published to the static fields only after both prefabs are built, or left null where
            // building failed.
            WhooshPrefab = _whooshPrefab;
            SlapPrefab = _slapPrefab;
        }

        private void ApplySounds(ItemDrop.ItemData.SharedData shared)
        {
            // Only the first call builds the prefabs; every later crop reuses the same two.
            PrepareSounds(shared);

            bool replaceVanilla = _replaceVanillaSounds.Value;

            if (_whooshPrefab != null)
            {
                // The whoosh goes where the Club had a swing sound; with none
                // in the start effect it goes to the trigger effect.
                bool hadStart = HasSound(shared.m_startEffect);
                bool hadTrigger = HasSound(shared.m_triggerEffect);
                // With replacement off, the Club's own swing sounds stay and the whoosh plays
                // alongside them.
                if (replaceVanilla)
                {
                    shared.m_startEffect = WithoutSounds(shared.m_startEffect);
                    shared.m_triggerEffect = WithoutSounds(shared.m_triggerEffect);
                }
                if (hadStart) shared.m_startEffect = With(shared.m_startEffect, _whooshPrefab);
                if (hadTrigger || !hadStart) shared.m_triggerEffect = With(shared.m_triggerEffect, _whooshPrefab);
            }

            if (_slapPrefab != null)
            {
                if (replaceVanilla)
                {
                    shared.m_hitEffect = WithoutSounds(shared.m_hitEffect);
                    shared.m_hitTerrainEffect = WithoutSounds(shared.m_hitTerrainEffect);
                }
                // The slap is added to both hit and terrain-hit effects, so it plays whatever the
                // crop strikes.
                shared.m_hitEffect = With(shared.m_hitEffect, _slapPrefab);
                shared.m_hitTerrainEffect = With(shared.m_hitTerrainEffect, _slapPrefab);
            }
        }

        /// <summary>
        /// Gain applied to every crop sound; loud samples are eased off by the
        /// soft limiter in ApplyGain.
        /// </summary>
        private const float SoundGain = 1.5f;

        // Anything above this is only squashed gently (tanh) rather than hard-clipped.
        private const float LimiterKnee = 0.7f;

        /// <summary>
        /// Cuts the slap clip's quiet lead-in so it starts 5 ms before its strike
        /// (the first sample at 10% of the peak), fades the new start in over 3 ms
        /// and raises the clip towards full scale. The source clip is returned
        /// unchanged when it cannot be read or is silent.
        /// </summary>
        private AudioClip PrepareClip(AudioClip source)
        {
            // With 44100 Hz audio, advanceFrames is 220 and fadeInFrames is 132. With a peak of
            // 0.5 the gain is 0.98 / 0.5 = 1.96. A clip already peaking at 0.98 or above gets a
            // gain of 1, because the gain is never below 1.
            try
            {
                source.LoadAudioData();
                int frames = source.samples;
                int channels = Mathf.Max(1, source.channels);
                // Unity returns interleaved samples, so the buffer holds frames * channels floats
                // and a frame is the sample index divided by channels.
                float[] data = new float[frames * channels];
                if (frames == 0 || !source.GetData(data, 0))
                {
                    Logger.LogWarning($"Slap clip '{source.name}' could not be read; using it unchanged.");
                    return source;
                }

                float peak = 0f;
                for (int i = 0; i < data.Length; i++)
                {
                    float v = Mathf.Abs(data[i]);
                    if (v > peak) peak = v;
                }
                if (peak < 0.0001f)
                {
                    Logger.LogWarning($"Slap clip '{source.name}' is silent; using it unchanged.");
                    return source;
                }

                // 10% of the peak marks the strike.
                float onsetThreshold = 0.10f * peak;
                // If no sample reaches the threshold, onsetFrame stays 0 and nothing is cut.
                // Because the threshold is 10% of a peak found in the same data, at least one
                // sample always reaches it.
                int onsetFrame = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    if (Mathf.Abs(data[i]) >= onsetThreshold)
                    {
                        // Converts the interleaved sample index to a frame, so the cut never
                        // splits a frame between channels.
                        onsetFrame = i / channels;
                        break;
                    }
                }

                int advanceFrames = source.frequency / 200; // keep 5 ms before the strike
                // If the strike comes within the first 5 ms, leadFrames is 0 and the clip keeps
                // its start, though the fade-in still applies.
                int leadFrames = Mathf.Max(0, onsetFrame - advanceFrames);
                int fadeInFrames = Mathf.Max(1, source.frequency * 3 / 1000); // 3 ms ramp at the new start
                float gain = Mathf.Max(1f, 0.98f / peak);

                int outFrames = frames - leadFrames;
                float[] outData = new float[outFrames * channels];
                for (int f = 0; f < outFrames; f++)
                {
                    // The ramp starts at 0, so the first output frame is silent and full level is
                    // reached after fadeInFrames frames.
                    float fade = f < fadeInFrames ? (float)f / fadeInFrames : 1f;
                    for (int c = 0; c < channels; c++)
                    {
                        float sample = data[(leadFrames + f) * channels + c] * gain * fade;
                        // The clamp keeps samples within -1 to 1. This matters only if the 0.98 /
                        // peak gain combines with rounding to push a sample past full scale.
                        outData[f * channels + c] = Mathf.Clamp(sample, -1f, 1f);
                    }
                }

                AudioClip prepared = AudioClip.Create(source.name + "_prepared", outFrames, channels, source.frequency, false);
                prepared.SetData(outData, 0);
                // This flag keeps Unity from unloading the generated clip as unused while only the
                // sound prefab refers to it.
                prepared.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Dbg($"Slap clip '{source.name}': peak {peak:0.000}, amplified x{gain:0.00}, " +
                      $"removed {leadFrames * 1000f / source.frequency:0} ms of lead-in (length {source.length:0.000}s -> {prepared.length:0.000}s).");
                return prepared;
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Slap clip could not be prepared ({e.Message}); using it unchanged.");
                return source;
            }
        }

        /// <summary>
        /// Applies the sound gain by writing a copy of the clip with the amplification
        /// already in its samples - the source clip is never modified. Samples above
        /// LimiterKnee are eased off by a soft limiter.
        /// </summary>
        private AudioClip ApplyGain(AudioClip source, float gain, string label)
        {
            // A null clip or a gain within 0.001 of 1 returns the source itself, so the caller can
            // tell no copy was made.
            if (source == null || Mathf.Abs(gain - 1f) < 0.001f) return source;
            try
            {
                source.LoadAudioData();
                int frames = source.samples;
                int channels = Mathf.Max(1, source.channels);
                float[] data = new float[frames * channels];
                if (frames == 0 || !source.GetData(data, 0))
                {
                    Logger.LogWarning($"{label}: clip '{source.name}' could not be read, so the x{gain:0.##} gain was NOT applied.");
                    return source;
                }

                float peakIn = 0f;
                float peakOut = 0f;
                int limited = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    float magnitude = Mathf.Abs(data[i]);
                    if (magnitude > peakIn) peakIn = magnitude;
                    float amplified = magnitude * gain;
                    // Soft limiter, worked through. 0.4 * 1.5 = 0.6 stays below the knee and
                    // passes unchanged. 0.6 * 1.5 = 0.9 becomes 0.7 + 0.3 * tanh(0.2 / 0.3) ≈
                    // 0.875. The output approaches 1 but never exceeds it.
                    if (amplified > LimiterKnee)
                    {
                        limited++;
                        float limiterRange = 1f - LimiterKnee;
                        amplified = LimiterKnee + limiterRange * (float)Math.Tanh((amplified - LimiterKnee) / limiterRange);
                    }
                    if (amplified > peakOut) peakOut = amplified;
                    // The limiter works on the magnitude, and the sample's sign is put back here.
                    data[i] = data[i] < 0f ? -amplified : amplified;
                }

                AudioClip amplifiedClip = AudioClip.Create(source.name + "_gain", frames, channels, source.frequency, false);
                amplifiedClip.SetData(data, 0);
                amplifiedClip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Dbg($"{label}: gain x{gain:0.##} applied to '{source.name}', peak {peakIn:0.000} -> {peakOut:0.000}" +
                      (limited > 0
                          ? $", soft limiter touched {limited} of {data.Length} samples."
                          : ", no limiting needed."));
                return amplifiedClip;
            }
            catch (Exception e)
            {
                Logger.LogWarning($"{label}: the x{gain:0.##} gain could not be applied ({e.Message}); using the clip unchanged.");
                return source;
            }
        }

        /// <summary>
        /// critical marks the slap. It alone gets the optional normalizing, no delay or fade,
        /// unlimited concurrency, top priority and non-spatial playback.
        /// </summary>
        private GameObject CreateSoundPrefab(string prefabName, GameObject template, AudioClip clip, float volume, float gain, bool critical)
        {
            // Clone under Jotunn's hidden prefab holder.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, template);
            if (prefab == null)
            {
                Logger.LogWarning($"Could not create sound prefab '{prefabName}'.");
                return null;
            }

            // What the vanilla template looked like before the clips were swapped -
            // the level/spatial/mixer settings worth comparing when a sound seems off.
            foreach (ZSFX z in prefab.GetComponentsInChildren<ZSFX>(true))
            {
                AudioSource source = z.GetComponent<AudioSource>();
                Dbg($"Template of '{prefabName}': delay {z.m_minDelay:0.###}-{z.m_maxDelay:0.###}s, " +
                      $"fade-in {z.m_fadeInDuration:0.###}s, fade-out-on-awake {z.m_fadeOutOnAwake}, " +
                      $"volume {z.m_minVol:0.##}-{z.m_maxVol:0.##}, max concurrent {z.m_maxConcurrentSources}" +
                      (source != null
                          ? $", spatialBlend {source.spatialBlend:0.##}, distance {source.minDistance:0.#}-{source.maxDistance:0.#}, " +
                            $"rolloff {source.rolloffMode}, mixer '{(source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "none")}'."
                          : "."));
            }

            // Processing order for the slap is PrepareClip, then ApplyGain. A normalized 0.98 peak
            // becomes 1.47 before the limiter squeezes it to about 0.996.
            AudioClip bundleClip = clip;
            if (critical && _normalizeSlap.Value) clip = PrepareClip(clip);
            AudioClip preparedClip = clip;
            clip = ApplyGain(clip, gain, prefabName);
            // The intermediate prepared copy is no longer needed once the gain made its own.
            if (preparedClip != bundleClip && clip != preparedClip) UnityEngine.Object.Destroy(preparedClip);

            ZSFX[] effects = prefab.GetComponentsInChildren<ZSFX>(true);
            foreach (ZSFX effect in effects)
            {
                // A single clip with equal minimum and maximum volume removes the random clip
                // choice and volume variation the template may have had.
                effect.m_audioClips = new[] { clip };
                effect.m_minVol = volume;
                effect.m_maxVol = volume;
                // The hash is taken from the new prefab name, so the clone is not identified by
                // the template's hash.
                effect.m_hash = prefabName.GetStableHashCode();
                if (critical)
                {
                    // The slap plays at once, without delay or fade, and is
                    // never skipped for concurrency.
                    effect.m_maxConcurrentSources = 0;
                    effect.m_minDelay = 0f;
                    effect.m_maxDelay = 0f;
                    effect.m_fadeInDuration = 0f;
                    effect.m_fadeOutOnAwake = false;
                }
            }

            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                source.clip = clip;
                if (critical)
                {
                    // Highest priority: the impact must never lose a voice to
                    // other sounds under load.
                    source.priority = 0;
                    // A spatial blend of 0 plays the slap as a 2D sound, so its level does not
                    // fall off with distance from the listener.
                    source.spatialBlend = 0f;
                    source.loop = false;
                }
            }

            // The label ties each probe to its prefab name in the debug output.
            prefab.AddComponent<RidingCropSoundProbe>().Label = prefabName;

            // Registering the clone with Jotunn's PrefabManager makes it a known prefab, so effect
            // lists can spawn it.
            PrefabManager.Instance.AddPrefab(prefab);
            Dbg($"Sound prefab '{prefabName}' created ({effects.Length} ZSFX, clip '{clip.name}', {clip.length:0.00}s).");
            return prefab;
        }

        /// <summary>
        /// The sound prefab the crop sounds are cloned from: the first Club sound
        /// named sfx_*, else a known vanilla weapon sound, else any Club sound.
        /// </summary>
        private GameObject FindSoundTemplate(ItemDrop.ItemData.SharedData shared)
        {
            var candidates = new List<GameObject>();
            // Candidates are gathered in the order trigger, start, hit, terrain hit. The first
            // Club sound named sfx_* wins over the fixed vanilla names.
            foreach (EffectList list in new[] { shared.m_triggerEffect, shared.m_startEffect, shared.m_hitEffect, shared.m_hitTerrainEffect })
            {
                if (list?.m_effectPrefabs == null) continue;
                foreach (EffectList.EffectData effect in list.m_effectPrefabs)
                {
                    if (effect?.m_prefab != null && IsSound(effect.m_prefab)) candidates.Add(effect.m_prefab);
                }
            }

            GameObject template = candidates.FirstOrDefault(c => c.name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase));
            if (template != null) return template;

            // Tried only when none of the Club's sounds has an sfx_ name. Each name is looked up
            // through Jotunn and must carry a ZSFX component.
            foreach (string name in new[] { "sfx_club_hit", "sfx_sword_hit", "sfx_sword_swing", "sfx_club_swing" })
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab != null && IsSound(prefab)) return prefab;
            }
            return candidates.FirstOrDefault();
        }

        /// <summary>
        /// A prefab counts as a sound when it has a ZSFX component on its root object.
        /// </summary>
        private static bool IsSound(GameObject prefab) => prefab != null && prefab.GetComponent<ZSFX>() != null;

        private static bool HasSound(EffectList list)
        {
            return list?.m_effectPrefabs != null && list.m_effectPrefabs.Any(e => e != null && e.m_prefab != null && IsSound(e.m_prefab));
        }

        /// <summary>
        /// Returns a new list without the sound effects; the original list is
        /// left as it is.
        /// </summary>
        private static EffectList WithoutSounds(EffectList list)
        {
            // Entries with a null prefab are kept, and null entries are dropped. A null list or
            // null array yields a new empty list.
            var kept = list?.m_effectPrefabs == null
                ? new List<EffectList.EffectData>()
                : list.m_effectPrefabs.Where(e => e != null && (e.m_prefab == null || !IsSound(e.m_prefab))).ToList();
            return new EffectList { m_effectPrefabs = kept.ToArray() };
        }

        private static EffectList With(EffectList list, GameObject prefab)
        {
            // Always returns a new EffectList. The original list is never changed, null entries
            // are dropped, and the added entry is enabled with variant -1.
            var kept = list?.m_effectPrefabs == null
                ? new List<EffectList.EffectData>()
                : list.m_effectPrefabs.Where(e => e != null).ToList();
            kept.Add(new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 });
            return new EffectList { m_effectPrefabs = kept.ToArray() };
        }

        private void LogEffects(string label, EffectList list)
        {
            // A null list or array is logged as "(none)". Sound prefabs are tagged [sound] so the
            // placement decision in ApplySounds can be followed in the log.
            string contents = list?.m_effectPrefabs == null
                ? "(none)"
                : string.Join(", ", list.m_effectPrefabs.Where(e => e != null).Select(e =>
                    (e.m_prefab != null ? e.m_prefab.name : "null") + (e.m_prefab != null && IsSound(e.m_prefab) ? "[sound]" : "")));
            Dbg($"Club {label}: {contents}");
        }

        // --- Appearance ------------------------------------------------------

        private void ApplyVisuals(GameObject prefab, Tier tier)
        {
            // Both arrays are taken before any holders are added, so the loop below only visits
            // the Club's own filters.
            MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
            if (filters.Length == 0 || renderers.Length == 0)
            {
                Logger.LogError($"The cloned prefab for '{tier.PrefabName}' has no MeshFilter/MeshRenderer to swap.");
                return;
            }

            if (!_albedos.TryGetValue(tier.AlbedoName, out Texture2D albedo))
            {
                Logger.LogError($"Texture '{tier.AlbedoName}' for '{tier.PrefabName}' is missing; visuals not applied.");
                return;
            }

            // The material is copied from the Club's first renderer, so it keeps that shader. Each
            // crop gets its own copy, so changing one tier's albedo does not affect the others.
            Material material = new Material(renderers[0].sharedMaterial)
            {
                // One material per crop.
                name = "RidingCropMaterial_" + tier.PrefabName,
            };
            material.mainTexture = albedo;

            // The normal and metal/gloss maps are shared by all tiers. A missing one clears the
            // slot inherited from the Club instead of leaving the Club's map in place.
            SetTexture(material, "_BumpMap", _normal, "_NORMALMAP");
            SetTexture(material, "_MetallicGlossMap", _metalGloss, "_METALLICGLOSSMAP");

            // Each of the Club's meshes is replaced by a child carrying the crop's mesh and material.
            foreach (MeshFilter filter in filters)
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();

                // The holder's name is what CreateIconSource searches for, so renaming it breaks
                // the icon copy.
                GameObject holder = new GameObject("RidingCropVisual");
                holder.layer = filter.gameObject.layer;
                // worldPositionStays = false puts the holder at the filter's local origin. Its
                // final rotation, scale and offset are set later in ApplyAlignment.
                holder.transform.SetParent(filter.transform, false);
                holder.AddComponent<MeshFilter>().sharedMesh = _mesh;
                MeshRenderer newRenderer = holder.AddComponent<MeshRenderer>();
                newRenderer.sharedMaterials = new[] { material };

                if (renderer != null)
                {
                    newRenderer.shadowCastingMode = renderer.shadowCastingMode;
                    newRenderer.receiveShadows = renderer.receiveShadows;
                    // The renderer is destroyed before the filter it reads its mesh from. The new
                    // holder is a child object, so removing these does not touch it.
                    UnityEngine.Object.DestroyImmediate(renderer); // the Club's mesh must not draw
                }
                UnityEngine.Object.DestroyImmediate(filter);

                // The holder's transform is stored for the pass after all tiers are added. A
                // holder destroyed before then shows up as null and is skipped there.
                _visuals.Add(holder.transform);
            }

            Dbg($"'{tier.PrefabName}': swapped {filters.Length} mesh(es), texture '{albedo.name}'. Shader in use: {material.shader.name}");
        }

        // --- Alignment -------------------------------------------------------

        private const float RotationX = 270f;
        /// <summary>
        /// With the Euler angles (270, 180, 0) the bundle mesh lines up with the Club's hand pose.
        /// GripOffset moves it along its own axis after that rotation.
        /// </summary>
        private const float RotationY = 180f;
        private const float RotationZ = 0f;
        private const float GripOffset = 0.18f;
        private const float ModelScale = 1f;
        /// <summary>
        /// Used only for the icon render's Z rotation in AddTier.
        /// </summary>
        private const float IconTiltDegrees = 45f;
        internal static void Log(string message)
        {
            if (Instance != null) Instance.Logger.LogInfo(message);
        }

        private void ApplyAlignment()
        {
            // All tiers share one rotation, scale and offset, because every crop uses the same
            // bundle mesh.
            Quaternion rotation = Quaternion.Euler(RotationX, RotationY, RotationZ);
            foreach (Transform visual in _visuals)
            {
                if (visual == null) continue;
                visual.localRotation = rotation;
                visual.localScale = Vector3.one * ModelScale;
                // The offset is rotated with the model, so the 0.18 shift runs along the mesh's
                // own down axis rather than the parent's.
                visual.localPosition = rotation * new Vector3(0f, -GripOffset, 0f);
            }
        }

        // --- Small helpers ----------------------------------------------------

        private void SetTexture(Material material, string property, Texture2D texture, string keyword)
        {
            // A shader without the slot only logs a warning. The material keeps working, just
            // without that map.
            if (!material.HasProperty(property))
            {
                Logger.LogWarning($"Shader '{material.shader.name}' has no '{property}' slot; skipped.");
                return;
            }
            if (texture == null)
            {
                // Clearing the slot and disabling its keyword together keeps the shader from using
                // a slot that was left empty.
                material.SetTexture(property, null);
                material.DisableKeyword(keyword);
                return;
            }
            // The keyword is enabled together with the texture, so the material uses the map only
            // when one is set.
            material.SetTexture(property, texture);
            material.EnableKeyword(keyword);
        }
    }
}
