/*
 * Checks three hELPER map objects by loading small maps through the Maps helpers and asserting on
 * what results: a colour trigger that tints the Image of entities it covers, a CustomDecal's
 * drawing, origin and deadly touch, and a kill trigger gated on a session flag. Each test builds
 * its own Level, so no state is shared.
 */
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

public class EntityTests
{
    /// <summary>
    /// The trigger is 40 by 40 at the origin. The tests pass an empty affectedTypes, a list with
    /// stray commas, and a full list.
    /// </summary>
    private static string ColourChange(string affectedTypes) => $"<t name='hELPER/ColourChangeTrigger' id='9' x='0' y='0' width='40' height='40' colour='#80FF0000' affectedTypes='{affectedTypes}'/>";

    /// <summary>
    /// Single() also asserts that the entity carries exactly one Image.
    /// </summary>
    private static Color ColourOf(Entity entity) => entity.Components.OfType<Image>().Single().Color;

    [Fact]
    public void ColourChangeTintsTheImagesOfEntitiesInItsBoundsEdgesIncluded()
    {
        // The decal at x 40 sits on the trigger's edge and is tinted, while the one at 41 stays
        // white, which pins the bounds as inclusive.
        Level level = Maps.Load(Maps.Decal(2, 40) + Maps.Decal(3, 41), ColourChange(""));
        Assert.Equal(new Color(255, 0, 0, 128), ColourOf(level.Named("CustomDecal")));
        Assert.Equal(new Color(255, 0, 0, 128), ColourOf(level.Player()));
        Assert.Equal(Color.White, ColourOf(level.Named("CustomDecal", 1)));
    }

    [Theory]
    [InlineData(",Celeste.Mod.hELPER.CustomDecal,,", false)]
    [InlineData("Celeste.Player,Celeste.Mod.hELPER.CustomDecal", true)]
    public void ColourChangeTintsOnlyTheListedTypes(string affectedTypes, bool playerTinted)
    {
        Level level = Maps.Load(Maps.Decal(2, 40), ColourChange(affectedTypes));
        // The decal is tinted in both cases, so empty entries between commas do not break the
        // list.
        Assert.Equal(new Color(255, 0, 0, 128), ColourOf(level.Named("CustomDecal")));
        Assert.Equal(playerTinted, ColourOf(level.Player()) != Color.White);
    }

    [Fact]
    public void DecalIsDrawnAsSetAndKillsThePlayerOnTouch()
    {
        Level level = Maps.Load(Maps.Decal(2, 32, "flipX='true' flipY='true' rotation='0.5' depth='10'"));
        Assert.Equal("decals/rock at {X:40 Y:40} origin {X:8 Y:8} colour {R:255 G:255 B:255 A:255} flipX True flipY True rotation 0.5", level.RenderLines()[0]);
        level.Run(1);
        Assert.False(level.Player().Dead);

        // Puts the player on the decal, and one more frame is enough for the touch to kill it.
        level.Player().Position = new Vector2(44, 45);
        level.Run(1);
        Assert.True(level.Player().Dead);
    }

    [Theory]
    [InlineData("TopLeft", 0, 0)]
    [InlineData("BottomRight", 16, 8)]
    public void DecalOriginComesFromItsTable(string origin, float x, float y)
    {
        Level level = Maps.Load(Maps.Decal(2, 32, $"decalOrigin='{origin}'"));
        Assert.Equal(new Vector2(x, y), level.Named("CustomDecal").Components.OfType<Image>().Single().Origin);
    }

    [Fact]
    public void KillTriggerKillsOnTheFirstFrameThatItsFlagIsSet()
    {
        Level level = Maps.Load("", "<t name='hELPER/FlagControlledKillTrigger' id='9' x='0' y='0' width='40' height='48' flag='danger'/>");
        level.Run(5);
        Assert.False(level.Player().Dead);
        // After five safe frames, setting the flag kills on the very next frame.
        level.Session.SetFlag("danger");
        level.Run(1);
        Assert.True(level.Player().Dead);
    }

    [Fact]
    public void KillTriggerWithoutAFlagKillsAtOnce()
    {
        Level level = Maps.Load("", "<t name='hELPER/FlagControlledKillTrigger' id='9' x='0' y='0' width='40' height='48'/>");
        level.Run(1);
        Assert.True(level.Player().Dead);
    }
}
