// Small working replacement for Jotunn, the Valheim modding library (Jotunn, Jotunn.Configs, Jotunn.Entities,
// Jotunn.Managers, Jotunn.Utils): own code written from RidingCrop's calls, with only the members it uses and
// what the host needs to drive them. Items are cloned from the game's prefabs and kept by the managers; the
// renderer is a stand-in that only makes a sprite of the requested size.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        // Starts the managers afresh, as a new game does; for a host that loads mods more than once.
        public static void Reset()
        {
            Managers.PrefabManager.Instance = new Managers.PrefabManager();
            Managers.ItemManager.Instance = new Managers.ItemManager();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    public static class AssetUtils
    {
        public static AssetBundle LoadAssetBundle(string bundlePath) => AssetBundle.LoadFromFile(bundlePath);
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string BlackForge = "blackforge";
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public float IncreaseStep { get; set; }
        public Sprite Icon { get; set; }
    }
}

namespace Jotunn.Entities
{
    // A clone of a game prefab under a new name, with the config's name and description; the config is its recipe.
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            Managers.PrefabManager prefabs = Managers.PrefabManager.Instance;
            ItemPrefab = prefabs.CreateClonedPrefab(name, prefabs.GetPrefab(basePrefabName));
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            Recipe = itemConfig;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Recipe { get; }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;

        public StatusEffect StatusEffect { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; internal set; } = new PrefabManager();

        // Fired once the game's prefabs exist; the host raises it.
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // The clone sits under an inactive container, so it neither wakes nor shows.
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (baseObject == null) return null;
            if (_container == null)
            {
                _container = new GameObject("PrefabContainer");
                _container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, _container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => _prefabs[prefab.name] = prefab;

        // Its own prefabs first, then the game's by name.
        public GameObject GetPrefab(string name) =>
            _prefabs.TryGetValue(name, out GameObject prefab)
                ? prefab
                : Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == name && g.transform.parent == null);
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; internal set; } = new ItemManager();

        public List<CustomItem> Items { get; } = new List<CustomItem>();
        public List<CustomStatusEffect> StatusEffects { get; } = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem customItem)
        {
            Items.Add(customItem);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffects.Add(customStatusEffect);
            return true;
        }

        public CustomItem GetItem(string itemName) => Items.FirstOrDefault(i => i.ItemPrefab.name == itemName);
    }

    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        // The skill type follows from the identifier, so the same identifier gives the same skill.
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (string.IsNullOrEmpty(skillConfig?.Identifier))
                throw new ArgumentException("A skill needs an identifier.");
            return (Skills.SkillType)(skillConfig.Identifier.GetStableHashCode() & int.MaxValue);
        }
    }

    // Stand-in for the icon renderer: a sprite of the requested size named after the target, or none when
    // the target has no mesh to draw.
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public Sprite Render(RenderRequest renderRequest)
        {
            GameObject target = renderRequest.Target;
            bool drawable = target.GetComponentsInChildren<MeshRenderer>(true).Any(r => r.GetComponent<MeshFilter>()?.sharedMesh != null);
            return drawable ? new Sprite { name = target.name, texture = new Texture2D(renderRequest.Width, renderRequest.Height) } : null;
        }

        public class RenderRequest
        {
            public RenderRequest(GameObject target) => Target = target;

            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public bool UseCache { get; set; }
        }
    }
}
