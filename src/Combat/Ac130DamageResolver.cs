/*
 * Resolves an impact on the host: it scales per-weapon damage by difficulty and the config
 * multiplier, then damages every live enemy in the radius with distance falloff and a per-impact
 * cap for elite bosses. Along the way it counts hits and kills, knocks back survivors that allow
 * it, and reports totals through Ac130NetSync.SendHitConfirm. When enabled in config, nearby
 * players also get a blast shove, with the gunner skipped during an active sortie.
 * FindPlayerBySteamId is shared with Ac130NetSync for name lookups.
 */
using Mirror;
using UnityEngine;
using GaltaRia.Net;

namespace GaltaRia.Combat
{
    public static class Ac130DamageResolver
    {
        public static void ApplySplashOnServer(Vector3 center, Ac130Weapon weapon, ulong gunnerSteamId)
        {
            if (!NetworkServer.active) return;

            float radius;
            float damage;
            float bossCapRatio;
            float knockbackPower;
            float blastRadius;
            float blastImpulse;
            float blastUp;
            bool stagger;

            float globalMult = Plugin.Instance.ConfigDamageMultiplier.Value;

            // Difficulty is clamped to at least 1, and an exception from the manager falls back to
            // 1.
            float diff = 1f;
            if (DifficultyManager.Instance != null)
            {
                try { diff = Mathf.Max(1f, DifficultyManager.Instance.GetDifficulty()); }
                catch { diff = 1f; }
            }

            // Difficulty is scaled sublinearly. For example, with difficulty 2 and multiplier 1,
            // perfScale is about 1.647, so Bofors damage is about 222.
            float perfScale = Mathf.Pow(diff, 0.72f) * globalMult;

            switch (weapon)
            {
                case Ac130Weapon.Bofors40mm:
                    radius = 6.8f;
                    damage = 135f * perfScale;
                    bossCapRatio = 0.055f;
                    knockbackPower = 18f;
                    blastRadius = 7.2f;
                    blastImpulse = 11.5f;
                    blastUp = 6.2f;
                    stagger = false;
                    break;
                case Ac130Weapon.Gatling25mm:
                    radius = 2.8f;
                    damage = 26f * perfScale;
                    bossCapRatio = 0.012f;
                    knockbackPower = 4.5f;
                    blastRadius = 2.4f;
                    blastImpulse = 3.2f;
                    blastUp = 1.6f;
                    stagger = false;
                    break;
                // Every weapon other than Bofors and Gatling takes these heaviest values, and it
                // is the only case that can stagger.
                default:
                    radius = 15.5f;
                    damage = 580f * perfScale;
                    bossCapRatio = 0.17f;
                    knockbackPower = 42f;
                    blastRadius = 16.5f;
                    blastImpulse = 22f;
                    blastUp = 10.5f;
                    stagger = true;
                    break;
            }

            // With no matching gunner, damage carries a null identity and the player damage
            // callback is skipped.
            FirstPersonController gunner = FindPlayerBySteamId(gunnerSteamId);
            NetworkIdentity gunnerId = gunner != null ? gunner.netIdentity : null;

            var enemies = Object.FindObjectsByType<EnemyController>(FindObjectsSortMode.None);
            int hits = 0;
            int kills = 0;
            // Squared distances avoid a square root for enemies outside the radius.
            float r2 = radius * radius;

            for (int i = 0; i < enemies.Length; i++)
            {
                EnemyController enemy = enemies[i];
                if (enemy == null || enemy.isDead || !enemy.gameObject.activeInHierarchy) continue;

                Vector3 pos = enemy.transform.position;
                Vector3 fromCenter = pos - center;
                float dist2 = fromCenter.sqrMagnitude;
                if (dist2 > r2) continue;

                float dist = Mathf.Sqrt(dist2);

                // Direct-hit / near falloff with floor so fringe splash still scores hits.
                float linear = Mathf.Clamp01(dist / radius);
                // Damage is full inside 35% of the radius, then falls linearly to 35% at the edge.
                // For example, Bofors at distance 5.1 gives linear 0.75, t about 0.615, and
                // falloff 0.6.
                float falloff = linear < 0.35f ? 1f : Mathf.Lerp(1f, 0.35f, (linear - 0.35f) / 0.65f);
                float applied = damage * falloff;

                // Elite bosses take at most a per-weapon share of their max HP per impact.
                bool targetWasAlive = !enemy.isDead;
                if (enemy.IsEliteBoss && enemy.EnemyDataSO != null)
                {
                    // Cap is max(200, MaxHealth × difficulty) × ratio × multiplier. For example,
                    // MaxHealth 5000 at difficulty 1 with Bofors gives 275.
                    float cap = Mathf.Max(200f, enemy.EnemyDataSO.MaxHealth * diff) * bossCapRatio * globalMult;
                    if (applied > cap) applied = cap;
                }

                // Stagger applies only for the heavy weapon, and only within 55% of the radius.
                DamageResult dmg = new DamageResult(applied, stagger && linear < 0.55f);

                try
                {
                    enemy.CmdApplyDamage(dmg, WeaponDataSO.WeaponType.Pistol, gunnerId, pos + Vector3.up * 0.9f);
                    // A hit is counted whenever the damage call does not throw, whether or not the
                    // enemy died.
                    hits++;

                    if (gunner != null)
                        gunner.ServerOnPlayerDamageEnemy(gunner, dmg, pos + Vector3.up * 1.2f);

                    // A kill is counted when the enemy is dead or at zero health after damage.
                    // Only survivors that allow knockback and are nav-mesh enemies get pushed.
                    if (targetWasAlive && (enemy.isDead || enemy.CurrentHealth <= 0f))
                        kills++;
                    else if (enemy.CanBeKnockback)
                    {
                        EnemyNavMeshController nav = enemy as EnemyNavMeshController;
                        if (nav != null)
                        {
                            // The push points outward with its vertical part forced to 0.35 before
                            // normalizing, giving a slight lift. An enemy at the exact center is
                            // pushed straight up.
                            Vector3 away = fromCenter.sqrMagnitude > 0.05f ? fromCenter.normalized : Vector3.up;
                            away.y = 0.35f;
                            away.Normalize();
                            nav.CmdApplyKnockback(away * (knockbackPower * falloff));
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning($"AC130 enemy damage error: {ex.Message}");
                }
            }

            // No confirmation is sent when nothing was hit.
            if (hits > 0)
                Ac130NetSync.SendHitConfirm(gunnerSteamId, hits, kills, weapon);

            // Optional blast shove on players near the impact; the gunner is skipped while a sortie is active.
            if (Plugin.Instance.ConfigPlayerBlastKnockback.Value)
            {
                float pr2 = blastRadius * blastRadius;
                foreach (FirstPersonController p in FirstPersonController.LocalPlayers)
                {
                    if (p == null || p.PlayerStats == null || p.PlayerStats.isDead) continue;
                    if (p.playerID == gunnerSteamId && Ac130SortieController.Instance != null && Ac130SortieController.Instance.ActiveSortie)
                        continue;

                    Vector3 toP = p.transform.position - center;
                    float d2 = toP.sqrMagnitude;
                    if (d2 > pr2) continue;

                    float d = Mathf.Sqrt(d2);
                    // Player falloff is linear from 1 at the center to 0.35 at the edge, so at
                    // half the radius it is 0.675.
                    float falloff = 1f - Mathf.Clamp01(d / blastRadius) * 0.65f;
                    Vector3 flat = new Vector3(toP.x, 0f, toP.z);
                    // A player almost directly under the impact gets a random horizontal
                    // direction, and y is zeroed in every case.
                    if (flat.sqrMagnitude < 0.01f) flat = Random.insideUnitSphere;
                    flat.y = 0f;
                    flat.Normalize();

                    p.CmdApplyKnockback(p, flat, blastImpulse * falloff, blastUp * falloff);
                }
            }
        }

        /// <summary>
        /// Returns the first local player with that id. An id of 0 or no match returns null.
        /// </summary>
        public static FirstPersonController FindPlayerBySteamId(ulong steamId)
        {
            if (steamId == 0) return null;
            foreach (FirstPersonController p in FirstPersonController.LocalPlayers)
                if (p != null && p.playerID == steamId) return p;
            return null;
        }
    }
}
