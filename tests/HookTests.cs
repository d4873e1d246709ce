/*
 * Drives the two hooks that MainModule installs: a ReverseBhopController that changes the
 * horizontal speed Level.Jump returns, and a FlagControlledLightBeam whose rays ease between full
 * height and partialLength when a watched flag flips. HookTests loads the module in its
 * constructor and unloads it in Dispose. xUnit builds a fresh instance per test, so every test
 * runs with the hooks in place and leaves none behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.hELPER;
using Xunit;

public class ModuleTests
{
    [Fact]
    public void LoadPutsBothHooksInPlaceAndUnloadTakesThemOff()
    {
        MainModule module = new MainModule();
        module.Load();
        // The level is built after Load, and the same level is checked again after Unload, so
        // removing the hooks must act on a live level.
        Level level = Maps.Load(HookTests.Controller("true") + HookTests.Beam(""));
        level.Session.SetFlag("lit");
        level.Run(90);
        Assert.Equal(130, level.Jump(-90, 1));
        Assert.All(level.Rays(), length => Assert.Equal(8, length));

        module.Unload();
        // After Unload, the speed and the full ray length of 64 match a level with no controller
        // and an unlit beam.
        Assert.Equal(-50, level.Jump(-90, 1));
        Assert.All(level.Rays(), length => Assert.Equal(64, length));
    }
}

public class HookTests : IDisposable
{
    private readonly MainModule module = new MainModule();

    public HookTests()
    {
        module.Load();
    }

    public void Dispose()
    {
        module.Unload();
    }

    public static string Controller(string state) => $"<e name='hELPER/ReverseBhopController' id='2' x='0' y='0' state='{state}'/>";

    /// <summary>
    /// The beam is 64 high with partialLength 8, so a ray of length 8 is partial and 64 is full.
    /// Four rays span its width, as the theory arrays below show.
    /// </summary>
    public static string Beam(string more) => $"<e name='hELPER/FlagControlledLightBeam' id='3' x='200' y='0' width='32' height='64' partialLength='8' watchedFlag='lit' easing='Linear' easingDuration='0.5' {more}/>";

    /// <summary>The number of partial rays, frame by frame, until the flag's sweep is over.</summary>
    private static List<float[]> Sweep(Level level, bool flag)
    {
        level.Session.SetFlag("lit", flag);
        // Takes 80 single-frame snapshots, which covers the 41 unchanged frames asserted below
        // plus the whole sweep.
        return Enumerable.Range(0, 80).Select(_ => { level.Run(1); return level.Rays(); }).ToList();
    }

    [Fact]
    public void BeamSweepsToPartialLengthAfterTheFlagChangesAndBackOnTheNext()
    {
        Level level = Maps.Load(Beam(""));
        List<int> partial = Sweep(level, true).Select(rays => rays.Count(l => l == 8)).ToList();
        // The count stays at 0 for 41 frames, then never falls, passes 2 and ends with all four
        // rays partial.
        Assert.All(partial.Take(41), n => Assert.Equal(0, n));
        Assert.Contains(2, partial);
        Assert.Equal(partial.OrderBy(n => n), partial);
        Assert.Equal(4, partial.Last());

        partial = Sweep(level, false).Select(rays => rays.Count(l => l == 8)).ToList();
        // Clearing the flag mirrors this: four partial rays hold for 41 frames, then never rise,
        // ending at zero.
        Assert.All(partial.Take(41), n => Assert.Equal(4, n));
        Assert.Equal(partial.OrderByDescending(n => n), partial);
        Assert.Equal(0, partial.Last());
    }

    [Fact]
    public void FlagChangeDuringASweepSweepsBack()
    {
        // With a 2 second duration the sweep is still running at frame 90, so clearing the flag
        // lands mid-sweep, yet every ray must return to 64.
        Level level = Maps.Load(Beam("").Replace("easingDuration='0.5'", "easingDuration='2'"));
        level.Session.SetFlag("lit");
        level.Run(90);
        Assert.Contains(8, level.Rays());
        level.Session.SetFlag("lit", false);
        level.Run(200);
        Assert.All(level.Rays(), length => Assert.Equal(64, length));
    }

    [Theory]
    [InlineData("", new float[] { 8, 8, 64, 64 })]
    [InlineData("flipped='true'", new float[] { 64, 64, 8, 8 })]
    public void BeamSweepStartsFromItsSide(string flipped, float[] midway)
    {
        Level level = Maps.Load(Beam(flipped));
        Assert.Contains(Sweep(level, true), rays => rays.SequenceEqual(midway));
    }

    [Fact]
    public void FlagSetBeforeTheBeamLoadsStartsNothing()
    {
        // Create and LoadLevel are split so the flag can be set first. A flag already set at load
        // is taken as the starting state and starts no sweep.
        Level level = Maps.Create(Beam(""));
        level.Session.SetFlag("lit");
        level.LoadLevel();
        level.Run(120);
        Assert.All(level.Rays(), length => Assert.Equal(64, length));
    }

    [Theory]
    [InlineData("true", 1, 130)]
    [InlineData("true", 0, 0)]
    [InlineData("true", -1, -130)]
    [InlineData("false", 1, -50)]
    [InlineData(null, 1, -50)]
    public void JumpFollowsTheController(string state, int moveX, float speedX)
    {
        Level level = Maps.Load(state == null ? "" : Controller(state));
        Assert.Equal(speedX, level.Jump(-90, moveX));
    }
}
