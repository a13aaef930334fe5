/*
 * Unit tests for the filters and the animation spline, with no scene involved. Each test feeds a
 * few known samples and checks the outputs by hand arithmetic. Together they cover the ring
 * buffer's order, the running means' divisors, delay indexing and clamping, the exponential
 * filters' independence of step length, and spline key ordering, interpolation and clamping.
 */
using System.Linq;
using RennoVex;
using UnityEngine;
using Xunit;

public class FiltersTests
{
    [Fact]
    public void CircularBufferDropsTheOldestWhenFullAndTakeLastKeepsTheNewest()
    {
        var buffer = new CircularBuffer<int>(3);
        for (int i = 1; i <= 5; i++) buffer.Add(i);
        // With capacity 3, adding 1 to 5 drops 1 and 2, and index 0 is the oldest sample kept.
        Assert.Equal(new[] { 3, 4, 5 }, buffer.ToArray());
        Assert.Equal(3, buffer[0]);
        Assert.Equal(new[] { 4, 5 }, buffer.TakeLast(2).ToArray());
        // Asking TakeLast for more items than the buffer holds returns all of them, oldest first.
        Assert.Equal(new[] { 3, 4, 5 }, buffer.TakeLast(10).ToArray());
    }

    [Fact]
    public void RunningMeanAveragesOnlyTheSamplesReceivedUntilTheWindowFills()
    {
        var mean = new RunningMean(4);
        mean.putSample(2);
        Assert.Equal(2, mean.output, 5);
        mean.putSample(4);
        // Before the window of 4 fills, the divisor is the number of samples: (2 + 4) / 2 = 3.
        Assert.Equal(3, mean.output, 5);
        for (int i = 0; i < 4; i++) mean.putSample(10);
        Assert.Equal(10, mean.output, 5);
        // After reset, the earlier samples no longer count, so one sample of 6 gives 6.
        mean.reset();
        mean.putSample(6);
        Assert.Equal(6, mean.output, 5);
    }

    [Fact]
    public void RunningVector3MeanAlwaysDividesByItsFullWindow()
    {
        var mean = new RunningVector3Mean(10);
        // The divisor is the full window of 10 even for the first sample, so 10 / 10 = 1.
        Assert.Equal(1f, mean.putSample(new Vector3(10, 0, 0)).x, 5);
        for (int i = 0; i < 9; i++) mean.putSample(new Vector3(10, 0, 0));
        Assert.Equal(10f, mean.output.x, 4);
    }

    [Fact]
    public void Vector3DelayReturnsOlderSamplesAndClampsToItsLength()
    {
        var delay = new Vector3Delay(3);
        for (int i = 1; i <= 4; i++) delay.putSample(new Vector3(i, 0, 0));
        // Index 0 is the newest sample. With length 3 only 2, 3 and 4 are held, so index 10 clamps
        // to the oldest, 2.
        Assert.Equal(4, delay.getDelayed(0).x);
        Assert.Equal(3, delay.getDelayed(1).x);
        Assert.Equal(2, delay.getDelayed(2).x);
        Assert.Equal(2, delay.getDelayed(10).x);
    }

    [Fact]
    public void ExponentialFiltersAreIndependentOfTheStepLength()
    {
        var whole = new Vector3SingleExponential(Vector3.zero, 0.9f);
        var halves = new Vector3SingleExponential(Vector3.zero, 0.9f);
        whole.putSample(new Vector3(10, 0, 0), 1f);
        halves.putSample(new Vector3(10, 0, 0), 0.5f);
        halves.putSample(new Vector3(10, 0, 0), 0.5f);
        // The expected 1 matches 10 * (1 - 0.9) after one second from 0. Two half steps that each
        // keep sqrt(0.9) multiply to the same 0.9 and reach the same output.
        Assert.Equal(1f, whole.output.x, 4);
        Assert.Equal(whole.output.x, halves.output.x, 4);

        var ramp = new DoubleExponential(0, 0.5f, 0.5f);
        float y = 0;
        for (int i = 1; i <= 60; i++) y = ramp.putSample(i);
        // Fed the ramp 1 to 60, the double exponential ends within 1 of the last sample, so it
        // follows the trend without a lasting lag.
        Assert.InRange(y, 59f, 61f);
    }

    [Fact]
    public void AnimationSplineKeepsItsKeysSortedInterpolatesAndClamps()
    {
        var spline = new AnimationSpline();
        // An empty spline reports failure through the return value of getVal.
        Assert.False(spline.getVal(0, out Vector3 v, out Quaternion q));
        spline.addPoint(new AnimationSpline.ControlPoint { t = 3, v = new Vector3(4, 0, 0), q = Quaternion.Euler(0, 90, 0) });
        spline.addPoint(new AnimationSpline.ControlPoint { t = 1, v = Vector3.zero, q = Quaternion.identity });
        // The key at t = 1 was added second but is stored first, so points stay sorted by time.
        Assert.Equal(1, spline.points[0].t);
        // getPointIdx finds a key only at its exact time and returns -1 between keys.
        Assert.Equal(1, spline.getPointIdx(3));
        Assert.Equal(-1, spline.getPointIdx(2));

        Assert.True(spline.getVal(2.5f, out v, out q));
        // t = 2.5 lies 3/4 of the way from t = 1 to t = 3, so x = 0.75 * 4 = 3 and the yaw = 0.75
        // * 90 = 67.5 degrees.
        Assert.Equal(3f, v.x, 3);
        Assert.Equal(67.5f, q.eulerAngles.y, 2);
        spline.getVal(10, out v, out q);
        // Times past the last key clamp to that key's value, and times before the first key clamp
        // to the first.
        Assert.Equal(4f, v.x, 3);
        spline.getVal(-1, out v, out q);
        Assert.Equal(0f, v.x, 3);

        // Keys in different directions from the origin: the position runs on the segment between them.
        spline.addPoint(new AnimationSpline.ControlPoint { t = 5, v = new Vector3(0, 4, 0), q = Quaternion.identity });
        spline.getVal(4, out v, out q);
        // t = 4 is halfway between (4, 0, 0) and (0, 4, 0), giving (2, 2, 0) rather than a point
        // on the arc around the origin.
        Assert.Equal(2f, v.x, 3);
        Assert.Equal(2f, v.y, 3);
    }
}
