// The start: plays the host's part around RidingCrop, and no more. The game's world (the Club and its sounds),
// BepInEx's loader, Jotunn's event and one fight, each in a method of its own.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public static class Host
{
    public static void Main()
    {
        BuildVanillaWorld();
        LoadPlugins();
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        foreach (CustomItem crop in ItemManager.Instance.Items)
        {
            ItemDrop.ItemData.SharedData shared = crop.ItemDrop.m_itemData.m_shared;
            Console.WriteLine($"{crop.ItemPrefab.name}: \"{shared.m_name}\", {crop.Recipe.CraftingStation} level {crop.Recipe.MinStationLevel}, " +
                $"blunt {shared.m_damages.m_blunt:0.#}, {shared.m_attackStatusEffect?.m_tooltip}");
        }
        if (ItemManager.Instance.Items.Count > 0) Fight(ItemManager.Instance.Items[0].ItemDrop.m_itemData.m_shared);
    }

    // The game's part: the Club, with its swing and hit sounds and a model to draw.
    public static void BuildVanillaWorld()
    {
        GameObject swing = Sound("sfx_club_swing");
        GameObject hit = Sound("sfx_club_hit");
        GameObject club = new GameObject("Club");
        ItemDrop.ItemData.SharedData shared = club.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_club";
        shared.m_skillType = Skills.SkillType.Clubs;
        shared.m_damages = new HitData.DamageTypes { m_blunt = 12f, m_slash = 2f };
        shared.m_maxDurability = 100f;
        shared.m_secondaryAttack.m_attackAnimation = "club_secondary";
        shared.m_triggerEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = swing } };
        shared.m_hitEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = hit } };
        shared.m_hitTerrainEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = hit } };

        GameObject model = new GameObject("club_model");
        model.transform.SetParent(club.transform);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "club" };
        model.AddComponent<MeshRenderer>().sharedMaterial =
            new Material(Shader.Find("Custom/Creature"), "_MainTex", "_BumpMap", "_MetallicGlossMap") { name = "club_mat" };
    }

    private static GameObject Sound(string name)
    {
        GameObject sound = new GameObject(name);
        sound.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(name, 4410, 1, 44100, false) };
        sound.AddComponent<AudioSource>();
        return sound;
    }

    // BepInEx's part: every [BepInPlugin] class of RidingCrop.dll added to a manager object.
    public static GameObject LoadPlugins()
    {
        Assembly mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RidingCrop.dll"));
        GameObject manager = new GameObject("BepInEx_Manager");
        foreach (Type plugin in mod.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            manager.AddComponent(plugin);
        return manager;
    }

    // The game's part of one fight: a swing, two hits 0.1 s apart, the crop's bleed put on the boar twice,
    // then the boar's status effects updated a second at a time until none is left.
    private static void Fight(ItemDrop.ItemData.SharedData crop)
    {
        Character player = new GameObject("Player").AddComponent<Character>();
        Character boar = new GameObject("Boar").AddComponent<Character>();
        Time.time += 1f;
        Time.frameCount += 60;
        crop.m_triggerEffect.Create(player.transform.position, Quaternion.identity);
        Console.WriteLine($"First hit: {Slaps(crop.m_hitEffect.Create(boar.GetCenterPoint(), Quaternion.identity))} slap(s) spawned.");
        Time.time += 0.1f;
        Time.frameCount += 6;
        Console.WriteLine($"Second hit, 0.1 s later: {Slaps(crop.m_hitEffect.Create(boar.GetCenterPoint(), Quaternion.identity))} slap(s) spawned.");

        SEMan seman = boar.GetSEMan();
        seman.AddStatusEffect(crop.m_attackStatusEffect, true, player);
        seman.AddStatusEffect(crop.m_attackStatusEffect, true, player);
        Console.WriteLine($"Boar: health {boar.m_health:0}, {seman.GetStatusEffects().Count} status effect(s).");
        while (seman.GetStatusEffects().Count > 0)
        {
            Time.time += 1f;
            seman.Update(1f);
            Console.WriteLine($"Boar: health {boar.m_health:0}, last hit by {boar.m_lastHit?.GetAttacker()?.name ?? "nobody"}.");
        }
    }

    private static int Slaps(GameObject[] spawned) => spawned.Count(s => s.name.StartsWith("sfx_ridingcrop_slap"));
}
