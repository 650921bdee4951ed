/*
 * Scalar checks and small geometric solvers that validate motion inputs against NaN, infinity and
 * fixed ranges, and return a fallback, 0, 1 or false instead of throwing. Each Try method sets
 * every out value to zero before validating. TryNoseRamp and TryEndpointRamp accept a measured
 * rise/run only within 0.4 to 2.5 and cap the result at 1.35. TryCappedRamp then takes such a
 * slope with a requested surface length and a top height. The stair helpers combine a velocity
 * ceiling, a 0.25 grace window and an exact prefab-name whitelist.
 */
using System;
using System.Collections.Generic;

namespace ValheimPhysics
{
    // Small scalar contracts used by the Harmony/Unity runtime. Keeping them here
    // makes the motion rules testable without constructing Valheim players or
    // Unity colliders.
    internal static class Safety
    {
        internal const float MaxCarryDistance = 8f;

        internal static bool Finite(float v)
        {
            return !(float.IsNaN(v) || float.IsInfinity(v));
        }

        internal static float Bounded(float v, float fallback, float min, float max)
        {
            // A non-finite input returns the fallback unclamped, so Bounded(NaN, 1, 0, 5) is 1,
            // while Bounded(9, 1, 0, 5) clamps to 5.
            if (!Finite(v))
            {
                return fallback;
            }

            return Math.Max(min, Math.Min(max, v));
        }

        // Fully opaque while fresh; then continuously fades out after the keep time.
        internal static float Fade(float age, float keep, float fade)
        {
            if (age < 0f)
            {
                return 0f;
            }

            if (age <= keep)
            {
                return 1f;
            }

            // With keep 2 and fade 4, age 3 gives 1 - 1/4 = 0.75 and age 6 or more gives 0. A fade
            // of zero or less drops straight to 0 after keep.
            return fade <= 0f ? 0f : Math.Max(0f, 1f - (age - keep) / fade);
        }

        internal static bool AirValid(float age, float keep, float fade, float displacement)
        {
            // The window ends at keep + fade inclusive, where Fade already returns 0. Only an
            // upper bound is applied to displacement, so negative values pass.
            return Finite(age) && age >= 0f && age <= keep + fade &&
                Finite(displacement) && displacement <= MaxCarryDistance;
        }

        internal static float GripScale(float offset, float limitSpeed)
        {
            if (!Finite(offset) || !Finite(limitSpeed) || offset <= 0f || limitSpeed <= 0f)
            {
                return 1f;
            }

            // The returned scale keeps offset times scale at or below limitSpeed / 10. For
            // example, limitSpeed 20 gives a safe value of 2, so offset 4 gives 0.5.
            float safe = limitSpeed / 10f;
            return offset > safe ? safe / offset : 1f;
        }

        // Tiny negative slack absorbs gravity/tick jitter at the top; the upper
        // cap keeps a stray collision normal or timestamp from becoming movement.
        internal static bool StairVelocity(float y, float speed)
        {
            // With speed 3, accepted values of y run from -1 to 3.25 inclusive.
            return Finite(y) && y >= -1f && y <= speed + 0.25f;
        }

        // A same-stair contact may sustain briefly, but not indefinitely.
        internal static bool StairGrace(float age)
        {
            return Finite(age) && age >= 0f && age <= 0.25f;
        }

        internal static bool StairContact(bool grounded, bool sameStair, float age)
        {
            // Being grounded passes regardless of age. A same-stair contact without grounding also
            // needs an age from 0 to 0.25.
            return grounded || (sameStair && StairGrace(age));
        }

        // Mostly downward-facing normal.
        internal static bool CeilingNormal(float y)
        {
            // Exactly -0.5 is rejected.
            return Finite(y) && y < -0.5f;
        }

        internal static bool StepSurface(float width, float height, float depth)
        {
            if (!Finite(width) || !Finite(height) || !Finite(depth) ||
                width <= 0f || height <= 0f || depth <= 0f)
            {
                return false;
            }

            // Width 0.2, depth 0.6 and height 0.3 passes, since 0.3 is at most 0.35 and at most
            // 0.3. With depth 0.5, the limit drops to 0.25 and the same height fails.
            return height <= 0.35f && height <= Math.Max(width, depth) * 0.5f;
        }

        internal static bool TryNoseRamp(float[] along, float[] top, float baseHeight, float clearance,
            out float slope, out float intercept, out float start, out float end,
            out float startHeight, out float topHeight)
        {
            slope = intercept = start = end = startHeight = topHeight = 0f;
            // The two arrays are parallel samples: position along the run and surface top.
            if (along == null || top == null || along.Length != top.Length || along.Length < 2 ||
                !Finite(baseHeight) || !Finite(clearance) || clearance < -0.1f || clearance > 0.5f)
            {
                return false;
            }

            int n = along.Length;
            int[] order = new int[n];
            for (int i = 0; i < n; i++)
            {
                if (!Finite(along[i]) || !Finite(top[i]))
                {
                    return false;
                }
                order[i] = i;
            }

            // Sorting a clone keyed by position reorders order into ascending-along indices and
            // leaves the caller's along array untouched.
            Array.Sort((float[])along.Clone(), order);
            var slopes = new List<float>();
            for (int i = 1; i < n; i++)
            {
                float run = along[order[i]] - along[order[i - 1]];
                float rise = top[order[i]] - top[order[i - 1]];
                // Flat, descending or near-duplicate neighbours add no slope.
                if (run > 0.05f && rise > 0.05f)
                {
                    slopes.Add(rise / run);
                }
            }

            if (slopes.Count == 0)
            {
                return false;
            }
            slopes.Sort();
            int middle = slopes.Count / 2;
            // The median resists outliers. For example, slopes [0.5, 0.8, 1.0, 1.2] give (0.8 +
            // 1.0) / 2 = 0.9.
            float measured = slopes.Count % 2 == 1
                ? slopes[middle]
                : (slopes[middle - 1] + slopes[middle]) * 0.5f;
            if (!Finite(measured) || measured < 0.4f || measured > 2.5f)
            {
                return false;
            }

            // Slopes above 1.35 are flattened to 1.35, so steep stairs get a shallower line.
            slope = Math.Min(measured, 1.35f);
            intercept = float.MinValue;
            float lowestSample = float.MaxValue;
            topHeight = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                // Equivalent to the common supporting line max(h - m * s) + clearance.
                intercept = Math.Max(intercept, top[i] - slope * along[i]);
                topHeight = Math.Max(topHeight, top[i]);
                lowestSample = Math.Min(lowestSample, top[i]);
            }
            // Clearance is measured perpendicular to the line, so it becomes a vertical offset
            // times sqrt(1 + m²). With slope 1, clearance 0.1 adds about 0.141.
            intercept += clearance * (float)Math.Sqrt(1f + slope * slope);
            startHeight = Math.Min(baseHeight, lowestSample);
            // start and end are the along positions where the line reaches startHeight and
            // topHeight.
            start = (startHeight - intercept) / slope;
            end = (topHeight - intercept) / slope;
            return Finite(intercept) && Finite(start) && Finite(end) &&
                end - start > 0.25f && end - start < 12f;
        }

        internal static bool TryEndpointRamp(float lowerAlong, float lowerTop, float upperAlong, float upperTop,
            out float slope, out float surfaceLength)
        {
            slope = 0f;
            surfaceLength = 0f;
            if (!Finite(lowerAlong) || !Finite(lowerTop) || !Finite(upperAlong) || !Finite(upperTop))
            {
                return false;
            }

            float run = upperAlong - lowerAlong;
            float rise = upperTop - lowerTop;
            // Runs under 0.25 and rises under 0.1 are rejected.
            if (run < 0.25f || rise < 0.1f)
            {
                return false;
            }

            float measured = rise / run;
            // Never extrapolate outside Valheim's normal walkable stair angle.
            if (!Finite(measured) || measured < 0.4f || measured > 2.5f)
            {
                return false;
            }

            slope = Math.Min(measured, 1.35f);
            // The length uses the capped slope. Run 1 with rise 1 gives slope 1 and a length of
            // about 1.414, while rise 2 is capped to 1.35 and gives about 1.68.
            surfaceLength = run * (float)Math.Sqrt(1f + slope * slope);
            return Finite(surfaceLength) && surfaceLength > 0f;
        }

        // The snapshot's top height is a hard stop. A long preference must never
        // lift the ramp end above the measured step.
        internal static bool TryCappedRamp(float centerAlong, float centerHeight, float slope,
            float requestedLength, float topHeight,
            out float start, out float startHeight, out float end, out float endHeight, out float landingEnd)
        {
            start = startHeight = end = endHeight = landingEnd = 0f;
            if (!Finite(centerAlong) || !Finite(centerHeight) || !Finite(slope) ||
                !Finite(requestedLength) || !Finite(topHeight) || slope <= 0f || requestedLength <= 0f)
            {
                return false;
            }

            // requestedLength is measured along the slope and split evenly around the centre. With
            // length 2.828 and slope 1, each horizontal half and height half is 1.
            float horizontalHalf = requestedLength / (2f * (float)Math.Sqrt(1f + slope * slope));
            float heightHalf = horizontalHalf * slope;
            start = centerAlong - horizontalHalf;
            startHeight = centerHeight - heightHalf;
            // Keep the solved valley and only cap the exposed crown.
            endHeight = Math.Min(centerHeight + heightHalf, topHeight + 0.02f);
            // If the cap leaves less than 0.01 of rise, no ramp is produced.
            if (endHeight - startHeight < 0.01f)
            {
                return false;
            }
            // end is recomputed from the capped height, while landingEnd keeps the uncapped far
            // end. For example, centre 0 at height 1, slope 1, halves of 1 and topHeight 1.5 give
            // startHeight 0, endHeight 1.52, end 0.52 and landingEnd 1.
            end = start + (endHeight - startHeight) / slope;
            landingEnd = Math.Max(end, centerAlong + horizontalHalf);
            return Finite(start) && Finite(startHeight) && Finite(end) && Finite(endHeight) && Finite(landingEnd);
        }

        // Exact-name match only.
        internal static bool KnownStair(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            // Instantiated prefab names carry this suffix.
            int clone = name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            if (clone >= 0)
            {
                // Everything from the first match is cut, then the rest is trimmed and lowercased,
                // so "Wood_Ladder (Clone)" matches wood_ladder.
                name = name.Substring(0, clone);
            }
            name = name.Trim().ToLowerInvariant();

            // Only these exact normalized names return true. Partial matches and any other name
            // return false.
            switch (name)
            {
                case "piece_wood_ladder":
                case "piece_wood_ladder_45":
                case "piece_woodstepladder":
                case "piece_grausten_stoneladder":
                case "piece_grausten_stone_ladder":
                case "wood_ladder":
                case "wood_stepladder":
                case "grausten_ladder":
                case "woodstepladder":
                case "grausten_stone_ladder":
                    return true;
                default:
                    return false;
            }
        }
    }
}
