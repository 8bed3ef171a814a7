/*
 * Holds stateless rules for the story phase: which phases use endless mode, how a run id is
 * derived, and how a pre-boss save's floor and quota schedule is rebuilt from the native floor
 * thresholds.
 */
using System;
using System.Globalization;

namespace Level2Casino {
    internal struct StorySchedule {
        internal readonly int SuccessfulQuota;
        internal readonly int CurrentFloor;
        internal readonly long RequiredQuotaToNextFloor;
        internal readonly bool Changed;
        internal StorySchedule(int quotas, int floor, long next, bool changed) {
            SuccessfulQuota = quotas;
            CurrentFloor = floor;
            RequiredQuotaToNextFloor = next;
            Changed = changed;
        }
    }

    internal static class Level2StoryPolicy {
        internal static bool UseEndless(CasinoPhase phase) {
            ValidatePhase(phase);
            // Endless mode applies only to the Active and Completed phases.
            return phase == CasinoPhase.Active || phase == CasinoPhase.Completed;
        }

        internal static bool CanChooseEndless(bool level2Enabled) {
            // Endless mode can be chosen only while level 2 is disabled.
            return !level2Enabled;
        }

        internal static string ResolveRunId(
            string existingRunId,
            uint randomState,
            int round,
            int worldSeed,
            int directorSeed) {
            // A valid existing id is kept, and any other non-empty id, or a nonzero random state
            // or round, yields an empty string; only an untouched run gets a derived id.
            if (CasinoPolicy.ValidRunId(existingRunId)) return existingRunId;
            if (!string.IsNullOrEmpty(existingRunId) || randomState != 0u || round != 0)
                return "";
            // The director seed is used, or the world seed when the director seed is zero; the
            // seed is XORed with a fixed constant, a result of zero is replaced by a fixed nonzero
            // value, and the value is formatted as eight lowercase hex digits.
            uint value = (uint)((directorSeed == 0 ? worldSeed : directorSeed) ^
                unchecked((int)0x9e3779b9));
            if (value == 0u) value = 0x6d2b79f5u;
            return value.ToString("x8", CultureInfo.InvariantCulture);
        }

        internal static StorySchedule NormalizeBeforeBoss(
            CasinoPhase phase,
            bool migrateLegacySchedule,
            int successfulQuota,
            int currentFloor,
            long requiredNext,
            int storyQuotaCount,
            long[] floorThresholds) {
            ValidatePhase(phase);
            // Only the Original phase with migration requested is rebuilt; otherwise the input comes
            // back unchanged.
            if (phase != CasinoPhase.Original || !migrateLegacySchedule)
                return new StorySchedule(successfulQuota, currentFloor, requiredNext,
                    false);
            if (storyQuotaCount < 1)
                throw new ArgumentOutOfRangeException("storyQuotaCount");
            if (floorThresholds == null || floorThresholds.Length == 0)
                throw new ArgumentException("The native story floor thresholds are unavailable.", "floorThresholds");
            if (floorThresholds[0] != 0L)
                throw new ArgumentException("The native story must begin at quota zero.", "floorThresholds");
            // Thresholds must start at zero, rise strictly and stay below storyQuotaCount.
            for (int i = 1; i < floorThresholds.Length; i++) {
                if (floorThresholds[i] <= floorThresholds[i - 1] ||
                    floorThresholds[i] >= storyQuotaCount)
                    throw new ArgumentException("Native story floor thresholds must increase before the boss quota.", "floorThresholds");
            }

            // Example with thresholds {0,2,4} and 6 story quotas: 3 quotas give floor 1 and next
            // 4; 5 give floor 2 and next 6; 6 give floor 3 and next long.MaxValue.
            int total = Math.Max(0, Math.Min(successfulQuota, storyQuotaCount));
            int floor = 0;
            long next = long.MaxValue;
            if (total == storyQuotaCount) {
                floor = floorThresholds.Length;
            } else {
                for (int i = 1; i < floorThresholds.Length; i++) {
                    if (floorThresholds[i] > total) { next = floorThresholds[i]; break; }
                    floor = i;
                }
                if (floor == floorThresholds.Length - 1) next = storyQuotaCount;
            }
            // Changed is true when clamping, the floor or the next threshold differs from the
            // input.
            bool changed = total != successfulQuota || floor != currentFloor ||
                next != requiredNext;
            return new StorySchedule(total, floor, next, changed);
        }

        private static void ValidatePhase(CasinoPhase phase) {
            if (phase < CasinoPhase.Original || phase > CasinoPhase.Completed) throw new ArgumentOutOfRangeException("phase");
        }
    }
}
