/*
 * Pick scores each spawn with ScoreOf, subtracts a penalty if it was used too recently, and keeps
 * the first highest score. ScoreOf starts from the distance to the nearest enemy eye, capped. It
 * subtracts a fixed penalty if any enemy can see the spawn. It adds one bonus if a friendly is
 * close by.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>
    /// Chooses a spawn point: far from enemies (up to <see cref="GameConfig.SpawnDistanceCap"/>), out of
    /// their sight (<see cref="GameConfig.SpawnLosPenalty"/>), not one used within
    /// <see cref="GameConfig.SpawnReuseCooldown"/>, and in team modes near teammates
    /// (<see cref="GameConfig.SpawnTeammateBonus"/> within <see cref="GameConfig.SpawnTeammateRadius"/>).
    /// Ties go to the lowest index, so the pick is deterministic.
    /// </summary>
    public static class SpawnSelector
    {
        public delegate bool LineOfSight(Vector3 a, Vector3 b);

        public static int Pick(GameConfig cfg, IReadOnlyList<SpawnPoint> spawns, IReadOnlyList<Vector3> enemyEyes,
                               float[] lastUsed, float time, LineOfSight los, float eyeHeight,
                               IReadOnlyList<Vector3> friendlies)
        {
            // With no spawns the loop never runs and 0 is returned.
            int best = 0;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < spawns.Count; i++)
            {
                float score = ScoreOf(cfg, spawns[i].Position, enemyEyes, los, eyeHeight, friendlies);
                // With cap 30 and LOS penalty 20, a reused point scores at most 30-50=-20. Any
                // fresh point scores at least 0-20=-20, so, bonus aside, reuse ranks no higher.
                // Spawns past lastUsed's length are never penalized.
                if (lastUsed != null && i < lastUsed.Length && time - lastUsed[i] < cfg.SpawnReuseCooldown)
                    score -= cfg.SpawnDistanceCap + cfg.SpawnLosPenalty;
                // Strict greater-than keeps the lower index on ties.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            return best;
        }

        private static float ScoreOf(GameConfig cfg, Vector3 feet, IReadOnlyList<Vector3> enemyEyes, LineOfSight los,
                                     float eyeHeight, IReadOnlyList<Vector3> friendlies)
        {
            // Starting at the cap makes every enemy beyond it count the same; with no enemies the
            // score is the cap.
            float nearest = cfg.SpawnDistanceCap;
            bool seen = false;
            Vector3 eye = feet + new Vector3(0f, eyeHeight, 0f);
            if (enemyEyes != null)
                for (int e = 0; e < enemyEyes.Count; e++)
                {
                    float d = Vector3.Distance(enemyEyes[e], eye);
                    if (d < nearest) nearest = d;
                    // After the first sighting, los is not called again, so the penalty applies
                    // once.
                    if (!seen && los != null && los(enemyEyes[e], eye)) seen = true;
                }
            float score = nearest;
            if (seen) score -= cfg.SpawnLosPenalty;
            if (friendlies != null)
                for (int f = 0; f < friendlies.Count; f++)
                    if (Vector3.Distance(friendlies[f], feet) <= cfg.SpawnTeammateRadius)
                    {
                        score += cfg.SpawnTeammateBonus;
                        break;
                    }
            return score;
        }
    }
}
