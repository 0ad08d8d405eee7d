/*
 * Maps distance from the nearest LoopBody to a scale factor. Objects shrink linearly inside Radius
 * down to a floor, while the player follows a log-space curve through fixed sample points. With no
 * bodies, Distance and Toward report float.MaxValue and every factor is 1. Step eases a current
 * scale toward its target each frame, and Pitch maps a scale to a factor from 1 up to 2.5.
 */
using UnityEngine;

namespace Pridedex.Loop;

internal static class Field
{
    public const float Radius = 2f;
    public const float Min = 0.02f;          // smallest scale the field gives objects
    public const float PlayerMin = 0.0001f;  // smallest scale the field gives the player
    public const float BodyMin = 0.002f;

    // Distances from the body and the player size at each; sizes between are interpolated in log space.
    static readonly float[] Distances = { 0.1f, 0.18f, 0.28f, 0.45f, 0.7f, 1f, 1.4f, 2f };
    static readonly float[] Sizes = { 0.0001f, 0.0008f, 0.007f, 0.06f, 0.28f, 0.6f, 0.88f, 1f };

    public static bool Active => LoopBody.All.Count > 0;

    /// <summary>
    /// Linear in distance: d = 0.5 gives 0.25, anything beyond Radius gives 1, and very close gives
    /// min.
    /// </summary>
    static float FromDistance(float d, float min = Min) => Mathf.Clamp(d / Radius, min, 1f);

    public static float Distance(Vector3 feet, float height)
    {
        float d = float.MaxValue;
        for (int i = 0; i < LoopBody.All.Count; i++) d = Mathf.Min(d, LoopBody.All[i].Distance(feet, height));
        return d;
    }

    public static float Player(Vector3 feet)
    {
        if (!Active) return 1f;
        float d = Distance(feet, 1.2f);
        if (d >= Radius) return 1f;
        if (d <= Distances[0]) return PlayerMin;
        int i = 1;
        while (d > Distances[i]) i++;
        // Example d = 0.5: i = 4, t = 0.2, and the size is 0.06 × (0.28/0.06)^0.2 ≈ 0.082.
        float t = Mathf.InverseLerp(Distances[i - 1], Distances[i], d);
        return Mathf.Exp(Mathf.Lerp(Mathf.Log(Sizes[i - 1]), Mathf.Log(Sizes[i]), t));
    }

    public static float Toward(Vector3 feet, out Vector3 direction)
    {
        direction = Vector3.zero;
        float d = float.MaxValue;
        for (int i = 0; i < LoopBody.All.Count; i++)
        {
            var b = LoopBody.All[i];
            // Samples the body from the point of the 1.2-high feet-to-head column that is level
            // with its centre. Only the horizontal part of the offset becomes the direction.
            var center = new Vector3(feet.x, Mathf.Clamp(b.Center.y, feet.y, feet.y + 1.2f), feet.z);
            var to = b.Closest(center) - center;
            if (to.magnitude >= d) continue;
            d = to.magnitude;
            to.y = 0f;
            direction = to.normalized;
        }
        return d;
    }

    public static float At(Vector3 p)
    {
        float f = 1f;
        for (int i = 0; i < LoopBody.All.Count; i++) f = Mathf.Min(f, FromDistance(LoopBody.All[i].Distance(p)));
        return f;
    }

    public static float At(Vector3 feet, float height, float min = Min)
    {
        float f = 1f;
        for (int i = 0; i < LoopBody.All.Count; i++) f = Mathf.Min(f, FromDistance(LoopBody.All[i].Distance(feet, height), min));
        return f;
    }

    public static float Pitch(float s) => 1f + 1.5f * (1f - Mathf.Clamp01(s));

    /// <summary>
    /// Speed grows with the gap: a gap of 0.5 moves at 2.15 per second, so big jumps close quickly
    /// and small ones settle slowly.
    /// </summary>
    public static float Step(float current, float target) =>
        Mathf.MoveTowards(current, target, Time.deltaTime * (0.15f + Mathf.Abs(target - current) * 4f));
}
