// Stand-in for Valheim, the game (its types in the global namespace): a plain stand-in with the fields and
// methods RidingCrop uses, and the game's rules for what one fight needs (effects, status effects, damage).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Spawns the prefab of every enabled entry at the position and returns what it spawned.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        // Each entry's m_variant is ignored here; the game spawns an entry only when its variant
        // is negative or matches the variant asked for.
        return m_effectPrefabs
            .Where(effect => effect.m_enabled && effect.m_prefab != null)
            .Select(effect => UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot))
            .ToArray();
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public virtual void Setup(Character character) => m_character = character;
    public virtual void SetAttacker(Character attacker) { }
    public virtual void ResetTime() => m_time = 0f;
    public virtual bool CanAdd(Character character) => true;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    // An effect of the same name is refreshed when asked and not added again; one that CanAdd refuses is
    // not added; else a copy is set up on the character and given the attacker.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, Character attacker = null)
    {
        StatusEffect existing = m_statusEffects.FirstOrDefault(se => se.name == statusEffect.name);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return null;
        }
        if (!statusEffect.CanAdd(m_character)) return null;

        StatusEffect added = statusEffect.Clone();
        m_statusEffects.Add(added);
        added.Setup(m_character);
        if (attacker != null) added.SetAttacker(attacker);
        return added;
    }

    // Ticks every effect and drops the done ones.
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToList()) se.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(se => se.IsDone());
    }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public HitData m_lastHit;
    private SEMan m_seman;

    public SEMan GetSEMan() => m_seman ?? (m_seman = new SEMan(this));

    public Vector3 GetCenterPoint() => transform.position;

    /// <summary>
    /// Health drops by the plain total, with no floor and no death at zero, and the last three
    /// arguments are ignored here.
    /// </summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        m_health -= hit.m_damage.GetTotalDamage();
        m_lastHit = hit;
    }
}

public class HitData
{
    public Vector3 m_point;
    public DamageTypes m_damage;
    public HitType m_hitType;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash;
    }

    public enum HitType { Undefined }

    public enum DamageModifier { Normal }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public int m_maxQuality = 1;
            public float m_maxDurability;
            public float m_durabilityPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_attackForce;
            public float m_blockPower;
            public float m_timedBlockBonus;
            public float m_deflectionForce;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance;
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
        }
    }
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina;
    public float m_staggerMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 1f;
}

public class Skills
{
    public enum SkillType { None = 0, Clubs = 3 }
}

// Plays a sound effect; here it only holds its settings.
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public float m_minDelay;
    public float m_maxDelay;
    public float m_fadeInDuration;
    public bool m_fadeOutOnAwake;
    public int m_maxConcurrentSources;
    public int m_hash;
}

public static class StringExtensionMethods
{
    // The same number for the same string in every run (string.GetHashCode is not).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            // The mixing differs from the game's own GetStableHashCode, so the numbers here do not
            // match the game's for the same string.
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}
