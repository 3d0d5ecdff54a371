/*
 * Covers the small helpers: RandomRange evaluation and its random sources, list extensions, Mathg,
 * segment and cylinder geometry, string formatting, the scroll wheel, Ease curves and HSV colour
 * extensions. Calls to Random.InitState make every draw repeatable. All RandomRange cases share
 * the range min 0, max 10, center 4, length 4, so each expected value can be traced by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Random = UnityEngine.Random;

/// <summary>
/// Jobs 12 and 13: random ranges and the helpers.
/// </summary>
public class HelperTests
{
    /// <summary>
    /// Traced values: REGULAR maps 0.25 to 2.5. LINEAR gives 2 at 0.25 and 7 at 0.75. EASED runs 0,
    /// 4 and 10 at 0, 0.5 and 1. MIN_MAX gives 0 at 0.4 and 10 at 0.6. MIN_CENTER_MAX gives the
    /// center 4 at 0.5. The sequenced cases pick their result from the sequence: 3 gives max and 4
    /// gives center.
    /// </summary>
    [Theory]
    [InlineData(RandomRange.Distribution.REGULAR, 0.25f, 0, 2.5f)]
    [InlineData(RandomRange.Distribution.LINEAR, 0.25f, 0, 2f)]
    [InlineData(RandomRange.Distribution.LINEAR, 0.75f, 0, 7f)]
    [InlineData(RandomRange.Distribution.EASED, 0f, 0, 0f)]
    [InlineData(RandomRange.Distribution.EASED, 0.5f, 0, 4f)]
    [InlineData(RandomRange.Distribution.EASED, 1f, 0, 10f)]
    [InlineData(RandomRange.Distribution.PING_PONG, 0f, 6, 5f)]
    [InlineData(RandomRange.Distribution.SIN, 0f, 1, 10f)]
    [InlineData(RandomRange.Distribution.MIN_MAX, 0.4f, 0, 0f)]
    [InlineData(RandomRange.Distribution.MIN_MAX, 0.6f, 0, 10f)]
    [InlineData(RandomRange.Distribution.MIN_CENTER_MAX, 0.5f, 0, 4f)]
    [InlineData(RandomRange.Distribution.MIN_MAX_SEQUENCED, 0f, 3, 10f)]
    [InlineData(RandomRange.Distribution.MIN_CENTER_MAX_SEQUENCED, 0f, 4, 4f)]
    public void EvaluateFollowsTheDistribution(RandomRange.Distribution distribution, float random, int sequence, float expected)
    {
        // The random argument and the sequence are passed straight to Evaluate, and results are
        // compared to 4 decimals.
        var range = new RandomRange { min = 0, max = 10, center = 4, length = 4, distribution = distribution };
        Assert.Equal(expected, range.Evaluate(random, sequence), 4);
    }

    [Fact]
    public void ReversedRangeMirrorsTheRandom()
    {
        // When min is above max, the random is mirrored: 0.25 gives 10 − 0.25 × 10 = 7.5.
        var range = new RandomRange { min = 10, max = 0 };
        Assert.Equal(7.5f, range.Evaluate(0.25f), 4);
    }

    [Fact]
    public void GenerateTakesItsRandomFromTheSource()
    {
        var range = new RandomRange { min = 0, max = 10 };
        // With the default source, Generate draws from the seeded Random. Rand keeps the 0..1
        // draw, so it equals generated / 10.
        Random.InitState(3);
        var generated = range.Generate(null);
        Assert.InRange(generated, 0, 10);
        Assert.Equal(generated / 10, range.Rand, 4);

        // PERSONAL gives 0 for a null owner or for an owner with no number yet. Once a personal
        // number is generated, the result is that number × 10.
        range.source = RandomRange.RandomSource.PERSONAL;
        Assert.Equal(0, range.Generate(null));
        var owner = new object();
        Assert.Equal(0, range.Generate(owner));
        RandomRange.GeneratePersonalRandomNumber(owner);
        Assert.Equal(RandomRange.GetPersonalRandomNumber(owner) * 10, range.Generate(owner), 4);

        // PUBLIC ignores the owner and scales the shared number by 10.
        range.source = RandomRange.RandomSource.PUBLIC;
        RandomRange.GeneratePublicRandomNumber();
        Assert.Equal(RandomRange.GetPublicRandomNumber() * 10, range.Generate(owner), 4);
    }

    [Fact]
    public void ListExtensionsDrawFromTheWholeList()
    {
        Random.InitState(1);
        // Fill(3) appends 0, 1, 2. With seed 1, 100 draws are expected to hit every index. An
        // empty list throws ArgumentOutOfRangeException.
        var list = new List<int>().Fill(3);
        Assert.Equal(new[] { 0, 1, 2 }, list);
        var drawn = Enumerable.Range(0, 100).Select(i => list.GetRandomIndex()).Distinct().OrderBy(i => i);
        Assert.Equal(list, drawn);
        Assert.Contains(list.GetRandom(), list);
        Assert.Throws<ArgumentOutOfRangeException>(() => new List<int>().GetRandom());

        var shuffled = new List<int>().Fill(20);
        // Shuffling 20 items must change their order but keep the same items.
        shuffled.Shuffle();
        Assert.NotEqual(new List<int>().Fill(20), shuffled);
        Assert.Equal(new List<int>().Fill(20), shuffled.OrderBy(i => i));
    }

    [Fact]
    public void MathgMapsSquaresToDiscs()
    {
        // The corner (1,1) maps to x 0.7071 = 1/√2, which lies on the unit circle. (1,0) is
        // already on it and stays put. Normalize(5, 0, 10) gives 0.5.
        Assert.Equal(0.7071f, Mathg.CircularDirection(1, 1).x, 4);
        Assert.Equal(new Vector3(1, 0, 0), Mathg.CircularDirection(1, 0));
        float a = 1, b = 2;
        Mathg.Swap(ref a, ref b);
        Assert.Equal(new[] { 2f, 1f }, new[] { a, b });
        Assert.Equal(0.5f, 5f.Normalize(0, 10));
    }

    [Fact]
    public void DistanceToASegmentIsClampedToItsEnds()
    {
        // A zero-length segment gives the plain distance, 5 for a 3-4-5 triangle. (-3,4) lies
        // before the start, so it measures to the start: 5. (6,3) lies past the end (4,0), so √(4
        // + 9) ≈ 3.6056. (2,3) lies within the segment, so the perpendicular distance is 3.
        Assert.Equal(5, Helper.GetDistance(Vector3.zero, Vector3.zero, new Vector3(3, 4, 0)), 4);
        Assert.Equal(5, Helper.GetDistance(Vector3.zero, new Vector3(4, 0, 0), new Vector3(-3, 4, 0)), 4);
        Assert.Equal(3.6056f, Helper.GetDistance(Vector3.zero, new Vector3(4, 0, 0), new Vector3(6, 3, 0)), 4);
        Assert.Equal(3, Helper.GetDistance(Vector3.zero, new Vector3(4, 0, 0), new Vector3(2, 3, 0)), 4);
    }

    [Fact]
    public void CylinderGridCoversJustTheCylindersBounds()
    {
        // A segment of length 4 along y with radius 2. Its bounds widen x to 8..12, but y stays
        // 10..14 at the segment's ends.
        var start = new Vector3(10, 10, 10);
        var end = new Vector3(10, 14, 10);
        var bounds = Helper.GetCylinderBoundingBounds(start, end, 2);
        Assert.Equal(8, bounds.min.x, 4);
        Assert.Equal(10, bounds.min.y, 4);
        Assert.Equal(12, bounds.max.x, 4);
        Assert.Equal(14, bounds.max.y, 4);

        Vector3 offset;
        bool[,,] grid;
        // The grid starts at the bounds' minimum and is 14 − 10 + 1 = 5 voxels tall. [2,2,2] is
        // the axis point (10,12,10) and [4,4,2] sits at radius 2. [4,4,4] is √8 from the axis,
        // which is outside the radius.
        Helper.GetCylinderGrid(start, end, 2, out offset, out grid);
        Assert.Equal(bounds.min, offset);
        Assert.Equal(5, grid.GetLength(1));
        Assert.True(grid[2, 2, 2]);
        Assert.True(grid[4, 4, 2]);
        Assert.False(grid[4, 4, 4]);
    }

    [Fact]
    public void StringsAndScrollWheel()
    {
        // Price prints whole numbers without decimals and other values with exactly two.
        Assert.Equal("1.23", StringUtils.Decimals2(1.234f));
        Assert.Equal("5", StringUtils.Price(5));
        Assert.Equal("5.50", StringUtils.Price(5.5));

        // After a reset, the axis value of 0.5 is read back as Change. The next Step clears it to
        // 0.
        UnityEngine.Engine.Reset();
        Input.SetAxis("Mouse ScrollWheel", 0.5f);
        Assert.Equal(0.5f, ScrollWheel.Change);
        UnityEngine.Engine.Step();
        Assert.Equal(0, ScrollWheel.Change);
    }

    [Fact]
    public void EasingStartsAtBeginAndEndsAtBeginPlusChange()
    {
        // The arguments are time, begin, change and duration. Linear at time 1 of 4 gives 3 + 2 ×
        // 0.25 = 3.5. Both exponential curves run from 3 to 5; at half time the in-curve stays
        // below 3.5 and the out-curve is above 4.5.
        Assert.Equal(3.5f, Ease.linear(1, 3, 2, 4));
        Assert.Equal(3, Ease.iExponential(0, 3, 2, 4));
        Assert.Equal(5, Ease.iExponential(4, 3, 2, 4), 4);
        Assert.Equal(3, Ease.oExponential(0, 3, 2, 4), 4);
        Assert.Equal(5, Ease.oExponential(4, 3, 2, 4));
        Assert.True(Ease.iExponential(2, 3, 2, 4) < 3.5f);
        Assert.True(Ease.oExponential(2, 3, 2, 4) > 4.5f);
    }

    [Fact]
    public void HsvValueChangesKeepHueAndAlpha()
    {
        // (0.8, 0.4, 0.2) has value 0.8. setv(0.4) halves every channel, giving r 0.4 and b 0.1,
        // and keeps alpha. Black has no hue, so it becomes grey 0.3 with alpha 1.
        var color = new Color(0.8f, 0.4f, 0.2f, 0.5f);
        var dimmed = color.setv(0.4f);
        Assert.Equal(0.4f, dimmed.r, 4);
        Assert.Equal(0.1f, dimmed.b, 4);
        Assert.Equal(0.5f, dimmed.a);
        Assert.Equal(new Color(0.3f, 0.3f, 0.3f, 1), new Color(0, 0, 0).setv(0.3f));
        Assert.Equal(0.2f, color.seta(0.2f).a);

        Random.InitState(1);
        // MutateV by 0.1 keeps r within 0.8 ± 0.1 and g at r/2, so hue and alpha are kept. White
        // mutated by 0.5 still reads r 1.
        for (int i = 0; i < 50; i++)
        {
            var mutated = HSV.MutateV(color, 0.1f);
            Assert.InRange(mutated.r, 0.7f, 0.9f);
            Assert.Equal(mutated.r / 2, mutated.g, 4);
            Assert.Equal(0.5f, mutated.a);
        }
        Assert.Equal(1, HSV.MutateV(new Color(1, 1, 1), 0.5f).r, 4);
    }
}
