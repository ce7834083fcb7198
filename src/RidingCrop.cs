/*
 * Three pieces share the plugin's debug flag and sound prefabs. The first is a Harmony prefix that
 * runs before every EffectList.Create. It switches a slap entry off when it is requested again
 * within a quarter second of the last accepted slap, and it only logs whoosh entries. The second
 * is a component that logs when a sound object spawns and reports its AudioSource one frame later.
 * The third is a bleed status effect that deals fixed damage on a timer and refuses to stack while
 * any bleed of its type on the target still has ticks left.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RidingCrop
{
    // ------------------------------------------------------------------
    // Once-per-swing sounds. A slap requested again within the same swing
    // is disabled for that request; whoosh requests are only logged.
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(EffectList), "Create")]
    internal static class SlapOncePerSwingPatch
    {
        /// <summary>
        /// Requests arriving less than this many seconds after the last accepted slap count as part
        /// of the same swing.
        /// </summary>
        private const float SameSwingSeconds = 0.25f;
        /// <summary>
        /// Starts far in the past so the first slap is never a duplicate. This is static, so every
        /// effect list shares one timeline, and only accepted slaps move it, so the window counts
        /// from the first slap of a swing.
        /// </summary>
        private static float _lastSlapTime = -100f;

        [HarmonyPrefix]
        private static void Prefix(EffectList __instance)
        {
            // The null-conditional lets a null instance fall into the early return.
            EffectList.EffectData[] effects = __instance?.m_effectPrefabs;
            if (effects == null)
            {
                return;
            }

            GameObject whoosh = RidingCropPlugin.WhooshPrefab;
            GameObject slap = RidingCropPlugin.SlapPrefab;
            // With neither prefab set, no entry can match, so the loop is skipped.
            if (whoosh == null && slap == null)
            {
                return;
            }

            for (int i = 0; i < effects.Length; i++)
            {
                EffectList.EffectData data = effects[i];
                if (data == null || data.m_prefab == null)
                {
                    continue;
                }

                if (data.m_prefab == whoosh)
                {
                    if (RidingCropPlugin.DebugLogging)
                    {
                        RidingCropPlugin.Log(
                            "[sound] frame " + Time.frameCount + ": whoosh requested by an effect list (enabled=" + data.m_enabled + ").");
                    }
                }
                else if (data.m_prefab == slap)
                {
                    float now = Time.time;
                    // If Time.time is below the stored time, the request counts as new. For
                    // example, with the last slap at 10.00, a request at 10.20 gives 0.20 < 0.25
                    // and is suppressed, while a request at 10.30 is enabled and becomes the new
                    // reference.
                    bool duplicate = now >= _lastSlapTime && (now - _lastSlapTime) < SameSwingSeconds;
                    // The flag is written in both directions because it persists on the list's
                    // entry, and a slap disabled once must be re-enabled by the next accepted
                    // request.
                    data.m_enabled = !duplicate;
                    if (!duplicate)
                    {
                        _lastSlapTime = now;
                    }

                    if (RidingCropPlugin.DebugLogging)
                    {
                        RidingCropPlugin.Log(duplicate
                            ? "[sound] frame " + Time.frameCount + ": duplicate slap in the same swing suppressed."
                            : "[sound] frame " + Time.frameCount + ": slap requested by an effect list.");
                    }
                }
            }
        }
    }

    // Logs a sound visual when it spawns, and its AudioSource state one
    // frame later. Only active while debug logging is on.
    public class RidingCropSoundProbe : MonoBehaviour
    {
        public string Label = "sound";

        private void OnEnable()
        {
            if (!RidingCropPlugin.DebugLogging)
            {
                return;
            }

            RidingCropPlugin.Log(
                "[sound] frame " + Time.frameCount + ": '" + Label + "' spawned at " + transform.position + ".");
            StartCoroutine(ReportNextFrame());
        }

        private System.Collections.IEnumerator ReportNextFrame()
        {
            // The report is labelled with the spawn frame rather than the frame on which it runs.
            int frame = Time.frameCount;
            // Waits one frame so the source has had a chance to start playing.
            yield return null;

            // Searches this object and its children.
            AudioSource src = GetComponentInChildren<AudioSource>();
            if (src == null)
            {
                RidingCropPlugin.Log(
                    "[sound] frame " + frame + ": '" + Label + "' has no AudioSource.");
                yield break;
            }

            RidingCropPlugin.Log(
                "[sound] frame " + frame + ": '" + Label + "' one frame later playing=" + src.isPlaying
                + ", volume=" + src.volume.ToString("0.##") + ", "
                + "clip=" + (src.clip != null ? src.clip.name : "none") + ", mute=" + src.mute + ", priority=" + src.priority + ", "
                + "spatialBlend=" + src.spatialBlend.ToString("0.##") + ", listener volume=" + AudioListener.volume.ToString("0.##") + ".");
        }
    }

    // A bleed DoT that deals a fixed amount of damage each tick, credited
    // to the attacker when one is known.
    public class SE_RidingCropBleed : StatusEffect
    {
        public float m_damagePerTick = 10f;
        public float m_tickInterval = 1f;
        public int m_ticksTotal = 5;

        private float _tickTimer;
        private int _ticksDone;
        private Character _attacker;

        public override void SetAttacker(Character attacker)
        {
            base.SetAttacker(attacker);
            _attacker = attacker;
        }

        /// <summary>
        /// The interval is fixed at one second. For example, dps 7 and duration 4.6 give 7 damage
        /// per tick, 5 ticks and a ttl of 5.5. A duration of 0.2 still yields one tick through Max.
        /// The extra half interval keeps the effect alive past its final tick.
        /// </summary>
        public void Configure(float damagePerSecond, float durationSeconds)
        {
            m_tickInterval = 1f;
            m_damagePerTick = damagePerSecond * m_tickInterval;
            m_ticksTotal = Mathf.Max(1, Mathf.RoundToInt(durationSeconds / m_tickInterval));
            m_ttl = m_ticksTotal * m_tickInterval + 0.5f * m_tickInterval;
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            // The first tick lands one interval after setup, not immediately.
            _tickTimer = m_tickInterval;
            _ticksDone = 0;
            RidingCropPlugin.Dbg(
                "[bleed] '" + name + "' started on '" + (character != null ? character.name : "null") +
                "': " + m_damagePerTick.ToString("0.#") + " x " + m_ticksTotal + ".");
        }

        // Stacking rule: while a bleed still has ticks left, it refuses an
        // overlapping bleed (ResetTime and CanAdd both).
        private bool IsBleeding
        {
            get { return _ticksDone < m_ticksTotal; }
        }

        public override void ResetTime()
        {
            if (IsBleeding)
            {
                RidingCropPlugin.Dbg("[bleed] '" + name + "' hit again while bleeding: ignored.");
                return;
            }
            // Reached only once all ticks are done but the ttl has not yet expired, so the bleed
            // restarts from zero ticks.
            base.ResetTime();
            _ticksDone = 0;
            _tickTimer = m_tickInterval;
        }

        // Refuses this bleed while any bleed of this type on the target is
        // still bleeding; all other cases follow the base rules.
        public override bool CanAdd(Character character)
        {
            if (character == null)
            {
                // A null target skips the stacking check and goes straight to the base rules.
                return base.CanAdd(character);
            }

            SEMan seman = character.GetSEMan();
            List<StatusEffect> active = seman?.GetStatusEffects();
            if (active != null)
            {
                foreach (StatusEffect se in active)
                {
                    if (se is SE_RidingCropBleed existing && existing.IsBleeding)
                    {
                        RidingCropPlugin.Dbg(
                            "[bleed] '" + name + "' not applied to '" + character.name +
                            "': '" + existing.name + "' is still bleeding.");
                        return false;
                    }
                }
            }

            return base.CanAdd(character);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);

            // After the last tick the effect deals no more damage but stays until its ttl expires.
            if (m_character == null || _ticksDone >= m_ticksTotal)
            {
                return;
            }

            _tickTimer -= dt;
            if (_tickTimer > 0f)
            {
                return;
            }

            // Adding rather than assigning keeps the overshoot. For example, a timer of 0.1 with
            // dt 0.3 reaches -0.2, ticks, and resumes at 0.8. At most one tick happens per update.
            _tickTimer += m_tickInterval;
            _ticksDone++;

            if (RidingCropPlugin.DebugLogging)
            {
                RidingCropPlugin.Dbg(
                    "[bleed] '" + name + "' tick " + _ticksDone + "/" + m_ticksTotal +
                    " on '" + m_character.name + "' for " + m_damagePerTick.ToString("0.#") + ".");
            }

            HitData hit = new HitData();
            hit.m_point = m_character.GetCenterPoint();
            hit.m_damage.m_damage = m_damagePerTick;
            hit.m_hitType = HitData.HitType.Undefined;
            // Without a known attacker the hit goes out with no attacker set.
            if (_attacker != null)
            {
                hit.SetAttacker(_attacker);
            }

            m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }
    }

} // RidingCrop
