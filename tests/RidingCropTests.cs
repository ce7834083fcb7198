/*
 * xUnit tests that reload the mod through Mod.Load at the start of each test and then check what
 * the load logged, the config file it wrote, the registered crop items, their looks and balance,
 * the bleed effect, the slap and whoosh sounds and the debug logging. Each load tears down the
 * previous world and patches, so a test never sees another test's items. Several tests pass their
 * own config text or a bundle edited with Mod.Bundle to reach a failure or an option.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class RidingCropTests
{
    /// <summary>
    /// Names of the base crop's hit effect prefabs, in list order, so the sound tests can tell a
    /// replaced list from a joined one.
    /// </summary>
    private static string[] HitSounds() => Mod.Shared("RidingCrop").m_hitEffect.m_effectPrefabs.Select(e => e.m_prefab.name).ToArray();

    [Fact]
    public void Load_BindsTheSettingsLogsAndPatches()
    {
        // The test's config file starts empty, so the keys checked below can only come from the
        // plugin binding its settings.
        string log = Mod.Load();

        Assert.Contains("[Info   :RidingCrop] RidingCrop 1.0.0 loaded. Debug logging is OFF", log);
        // The leading newline makes each key match only at the start of a line, not inside another
        // key's name or a description.
        string config = File.ReadAllText(Mod.Plugin.Config.ConfigFilePath);
        foreach (string key in new[] { "Enabled", "DebugLogging", "WhooshVolume", "SlapVolume", "ReplaceVanillaSounds", "SlapNormalize" })
            Assert.Contains("\n" + key + " = ", config);
        // Mod.Load unpatches before loading, so exactly one prefix on EffectList.Create shows the
        // mod patches once per load.
        Assert.Equal(1, Mod.Prefixes());
    }

    [Fact]
    public void Load_DisabledOrWithoutAUsableBundle_AddsNothing()
    {
        Assert.Contains("is disabled", Mod.Load("[General]\nEnabled = false"));
        Assert.Empty(ItemManager.Instance.Items);
        Assert.Equal(0, Mod.Prefixes());

        // Mod.Load's finally writes the placeholder back, so later loads and tests have the bundle
        // file again.
        File.Delete(Mod.BundlePath);
        Assert.Contains("[Error  :RidingCrop] Asset bundle file not found", Mod.Load());
        Assert.Empty(ItemManager.Instance.Items);
        Assert.Equal(0, Mod.Prefixes());

        // Text that is not a real bundle reaches Unity and fails there, unlike the missing file
        // above.
        Assert.Contains("Unity could not load the asset bundle", Mod.Load(bundle: "Cube crop"));
        Assert.Empty(ItemManager.Instance.Items);
        Assert.Equal(0, Mod.Prefixes());
    }

    [Fact]
    public void Register_SevenCropsInTierOrder_WithNamesSkillAndIcon()
    {
        string log = Mod.Load();

        // Items come in tier order, not name order: V2 and V5 register last.
        Assert.Equal(new[] { "RidingCrop", "RidingCrop_V1", "RidingCrop_V3", "RidingCrop_V4", "RidingCrop_V6", "RidingCrop_V2", "RidingCrop_V5" },
            ItemManager.Instance.Items.Select(i => i.ItemPrefab.name));
        Assert.Equal(new[] { "Do I boar you?", "Dear, oh deer!", "Bear with me!", "Howl yeah!", "Loxy Poxy", "Askvin worthy", "Seal the deal!" },
            ItemManager.Instance.Items.Select(i => i.ItemDrop.m_itemData.m_shared.m_name));
        Assert.Contains("Riding Crop family registered: 7 of 7 item(s).", log);
        ItemDrop.ItemData.SharedData shared = Mod.Shared("RidingCrop_V5");
        // Comparing with what AddSkill gives for the mod's skill identifier checks the crop's
        // skill type.
        Assert.Equal(SkillManager.Instance.AddSkill(new SkillConfig { Identifier = "com.velvemex.ridingcrop.ridingcrop" }), shared.m_skillType);
        Sprite icon = Assert.Single(shared.m_icons);
        Assert.Equal(128, icon.texture.width);
        // The bleed status effect shows the same sprite object as the item icon.
        Assert.Same(icon, shared.m_attackStatusEffect.m_icon);
    }

    [Fact]
    public void Register_RecipeFromReq_AndATierWithoutAlbedoIsSkipped()
    {
        Mod.Load();
        ItemConfig recipe = ItemManager.Instance.GetItem("RidingCrop_V3").Recipe;
        Assert.Equal(("forge", 1), (recipe.CraftingStation, recipe.MinStationLevel));
        Assert.Equal(new[] { "10 BjornHide +5", "2 SurtlingCore +1", "5 RoundLog +3" },
            recipe.Requirements.Select(r => $"{r.Amount} {r.Item} +{r.AmountPerLevel}"));

        // Dropping the line that starts with the V1 albedo texture leaves that tier without one;
        // it is skipped while the others register with their own values.
        string log = Mod.Load(bundle: Mod.Bundle("Texture2D crop_Albedo_V1"));
        Assert.Null(ItemManager.Instance.GetItem("RidingCrop_V1"));
        Assert.Equal(39.2f, Mod.Shared("RidingCrop_V3").m_damages.m_blunt, 3);
        Assert.Contains("only 6 of 7 item(s) registered", log);
    }

    [Fact]
    public void Looks_TheClubMeshIsReplacedByTheAlignedCropVisual()
    {
        Mod.Load();

        // Searching inactive children too, exactly one renderer means the club's own mesh is gone.
        MeshRenderer visual = Assert.Single(ItemManager.Instance.GetItem("RidingCrop_V1").ItemPrefab.GetComponentsInChildren<MeshRenderer>(true));
        Assert.Equal("RidingCropVisual", visual.name);
        Assert.Equal("RidingCrop", visual.GetComponent<MeshFilter>().sharedMesh.name);
        Material material = visual.sharedMaterial;
        Assert.Equal("crop_Albedo_V1", material.mainTexture.name);
        Assert.Equal("crop_Normal", material.GetTexture("_BumpMap").name);
        Assert.True(material.IsKeywordEnabled("_NORMALMAP"));
        // Vector3.ToString rounds to two decimals, so this is the offset as printed.
        Assert.Equal("(0.00, 0.00, -0.18)", visual.transform.localPosition.ToString());
        // Turning (1, 2, 3) into (-1, 3, 2) flips x and swaps y and z, a half turn about the (0,
        // 1, 1) axis, checked without comparing quaternions.
        Assert.Equal("(-1.00, 3.00, 2.00)", (visual.transform.localRotation * new Vector3(1f, 2f, 3f)).ToString());
    }

    [Fact]
    public void Balance_FirstAndLastTier()
    {
        Mod.Load();
        ItemDrop.ItemData.SharedData first = Mod.Shared("RidingCrop");
        ItemDrop.ItemData.SharedData last = Mod.Shared("RidingCrop_V5");

        // Struct equality means blunt is 20 and every other damage type is zero.
        Assert.Equal(new HitData.DamageTypes { m_blunt = 20f }, first.m_damages);
        Assert.Equal(0.6f, first.m_attack.m_staggerMultiplier, 3);
        Assert.Equal(150.6f, last.m_damages.m_blunt, 1);
        Assert.Equal((200f, 500f), (first.m_maxDurability, last.m_maxDurability));
        Assert.Equal((6f, 40f, 4), (last.m_damagesPerLevel.m_blunt, last.m_durabilityPerLevel, last.m_maxQuality));
        Assert.Equal((18f, 100f, 66f, 2f, 30f), (last.m_attack.m_attackStamina, last.m_attackForce, last.m_blockPower, last.m_timedBlockBonus, last.m_deflectionForce));
        // An empty animation name leaves the crop without a secondary attack.
        Assert.Equal("", first.m_secondaryAttack.m_attackAnimation);
    }

    [Fact]
    public void Bleed_TicksForTheAttacker_OneBleedAtATime()
    {
        Mod.Load();
        Character player = new GameObject("Player").AddComponent<Character>();
        Character boar = new GameObject("Boar").AddComponent<Character>();
        SEMan seman = boar.GetSEMan();
        StatusEffect bleed = Mod.Shared("RidingCrop").m_attackStatusEffect;

        seman.AddStatusEffect(bleed, true, player);
        seman.Update(1f);
        // While one bleed runs, another tier's bleed is refused and AddStatusEffect returns null.
        Assert.Null(seman.AddStatusEffect(Mod.Shared("RidingCrop_V1").m_attackStatusEffect, true, player));
        seman.AddStatusEffect(bleed, true, player);
        List<float> health = new List<float>();
        while (seman.GetStatusEffects().Count > 0)
        {
            seman.Update(1f);
            health.Add(boar.m_health);
        }
        // Each one-second update takes 10 health; on the last one the bleed ends without a tick,
        // so 50 repeats and the list empties.
        Assert.Equal(new[] { 80f, 70f, 60f, 50f, 50f }, health);
        Assert.Same(player, boar.m_lastHit.GetAttacker());

        // Once the earlier bleed has expired, a new one is accepted.
        Assert.NotNull(seman.AddStatusEffect(bleed, true, player));
    }

    [Fact]
    public void Sounds_TheSlapIsTrimmedRaisedAndLimited_AndReplacesTheClubSounds()
    {
        // 0.1 s of quiet lead-in at 1000 Hz, then the strike.
        string slap = "AudioClip crop_slap 1000 1 " + string.Join(" ", Enumerable.Repeat("0.01", 100)) + " 0.5 -0.4 0.2";
        Mod.Load("[Sound]\nSlapVolume = 0.5", Mod.Bundle("AudioClip crop_slap", slap));

        ZSFX sfx = PrefabManager.Instance.GetPrefab("sfx_ridingcrop_slap").GetComponent<ZSFX>();
        AudioClip clip = Assert.Single(sfx.m_audioClips);
        // 103 samples become 8: the quiet lead-in is trimmed to 5 samples ahead of the 3 strike
        // samples.
        Assert.Equal(5 + 3, clip.samples);
        float[] data = new float[clip.samples];
        clip.GetData(data, 0);
        // The peak of 0.5 is raised close to full scale but held below 1.
        Assert.InRange(data.Max(Math.Abs), 0.99f, 0.9999f);
        // SlapVolume sets the sound's maximum volume rather than scaling the samples.
        Assert.Equal(0.5f, sfx.m_maxVol);
        Assert.Equal(new[] { "sfx_ridingcrop_slap" }, HitSounds());
    }

    [Fact]
    public void Sounds_JoinTheClubSoundsWhenAsked_AndWithoutClipsTheClubSoundsStay()
    {
        Mod.Load("[Sound]\nReplaceVanillaSounds = false");
        // With replacement off, the slap is appended after the club's own hit sound.
        Assert.Equal(new[] { "sfx_club_hit", "sfx_ridingcrop_slap" }, HitSounds());

        // Dropping every line that starts with AudioClip leaves no clips, and the club's hit sound
        // is kept.
        Mod.Load(bundle: Mod.Bundle("AudioClip"));
        Assert.Equal(new[] { "sfx_club_hit" }, HitSounds());
    }

    [Fact]
    public void Slap_SpawnsOncePerSwing_WhooshEveryTime()
    {
        Mod.Load();
        ItemDrop.ItemData.SharedData shared = Mod.Shared("RidingCrop");
        // Sets Time.time, then counts the objects one Create call spawns.
        int SpawnedAt(EffectList effects, float time)
        {
            Time.time = time;
            return effects.Create(Vector3.zero, Quaternion.identity).Length;
        }

        // A hit 0.1 s after the last spawns nothing and one 0.25 s after spawns again, so the
        // once-per-swing gap lies between those.
        Assert.Equal(new[] { 1, 0, 1 }, new[] { SpawnedAt(shared.m_hitEffect, 1000f), SpawnedAt(shared.m_hitEffect, 1000.1f), SpawnedAt(shared.m_hitEffect, 1000.25f) });
        // The whoosh is not gated: two triggers 0.05 s apart both spawn.
        Assert.Equal(new[] { 1, 1 }, new[] { SpawnedAt(shared.m_triggerEffect, 1000.3f), SpawnedAt(shared.m_triggerEffect, 1000.35f) });
    }

    [Fact]
    public void DebugLogging_OnWritesDetailAndSoundLines_OffNone_ReadOnEveryCall()
    {
        Assert.Contains("[debug] Skill 'RidingCrop' registered", Mod.Load("[General]\nDebugLogging = true"));
        EffectList hit = Mod.Shared("RidingCrop").m_hitEffect;
        // Moving time well past the last slap keeps the once-per-swing gate from hiding the log
        // line.
        Time.time += 10f;
        Assert.Contains("'sfx_ridingcrop_slap' one frame later playing=", Mod.Capture(() => hit.Create(Vector3.zero, Quaternion.identity)));

        // Binding the same section and key returns the existing entry, so this switches debug
        // logging off live, and Create must read it on each call.
        Mod.Plugin.Config.Bind("General", "DebugLogging", true, "").Value = false;
        Time.time += 10f;
        Assert.Equal("", Mod.Capture(() => hit.Create(Vector3.zero, Quaternion.identity)));
        Assert.DoesNotContain("[debug]", Mod.Load());
    }
}
