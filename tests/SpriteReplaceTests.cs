/*
 * Checks SpriteReplaceTrigger, which swaps the texture paths of Sprite frames and Image textures
 * on the entities it selects. Each test compares one space-separated string from Paths against the
 * expected paths. Old is the player's default frame list and New the list under characters/other.
 * The trigger fires on load, or with onLoad false when Enter walks the player in.
 */
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

public class SpriteReplaceTests
{
    private const string Old = "player/idle00 player/idle01 player/run00";
    private const string New = "other/idle00 other/idle01 other/idle02 other/run00";

    /// <summary>
    /// At x 0 the zone already holds the player and the decal at 32, while at x 60 the player is
    /// only inside after Enter.
    /// </summary>
    private static string Replace(int x, string more) => $"<t name='hELPER/SpriteReplaceTrigger' id='9' x='{x}' y='0' width='48' height='48' {more}/>";

    /// <summary>The frames of each Sprite and the texture of each Image, under characters/ or decals/.</summary>
    private static string Paths(params Entity[] entities) => string.Join(" ", entities.SelectMany(e => e.Components.OfType<Image>())
        .SelectMany(i => i is Sprite s ? s.Animations.Values.SelectMany(a => a.Frames) : new[] { i.Texture })
        .Select(t => t.AtlasPath.Replace("characters/", "")));

    /// <summary>Puts the player into a trigger at x 60 that waits for it.</summary>
    private static void Enter(Level level)
    {
        level.Player().Position = new Vector2(110, 56);
        level.Run(1);
    }

    [Fact]
    public void ReplacesTheFramesOfSpritesAndTheTexturesOfImagesInItsZoneOnLoad()
    {
        Level level = Maps.Load(Maps.Decal(2, 32), Replace(0, "spritePath='characters/other'"));
        Sprite sprite = level.Player().Sprite;
        // New has idle02, which Old lacks, so the animations are rebuilt from the new path rather
        // than renamed frame by frame.
        Assert.Equal(New + " other/rock", Paths(level.Player(), level.Named("CustomDecal")));
        Assert.Equal("characters/other", sprite.Path);
        Assert.Equal("characters/other/idle00", sprite.Texture.AtlasPath);
    }

    [Fact]
    public void WithoutOnLoadReplacesOnEntryAndGoesOnAtTheSameFrame()
    {
        Level level = Maps.Load("", Replace(60, "spritePath='characters/other' onLoad='false'"));
        Sprite sprite = level.Player().Sprite;
        // Waits for frame 1 so the checks after entry show that the animation and frame index
        // survive the swap.
        while (sprite.CurrentAnimationFrame != 1)
        {
            level.Run(1);
        }
        Assert.Equal(Old, Paths(level.Player()));

        Enter(level);
        Assert.Equal(New, Paths(level.Player()));
        Assert.Equal(("idle", 1), (sprite.CurrentAnimationID, sprite.CurrentAnimationFrame));
        Assert.Equal("characters/other/idle01", sprite.Texture.AtlasPath);
    }

    [Fact]
    public void SpriteBankNameGivesItsAnimationsAndLeavesImagesAlone()
    {
        Level level = Maps.Load(Maps.Decal(2, 32), Replace(0, "spritePath='$ghost'"));
        // A leading $ names a sprite bank entry. Only the animations it defines are replaced, so
        // run keeps its old frame and the decal's Image is left alone.
        Assert.Equal("ghost/idle00 player/run00 decals/rock", Paths(level.Player(), level.Named("CustomDecal")));
    }

    [Theory]
    [InlineData("affectedTypes='Celeste.Player'", New + " decals/rock decals/rock")]
    [InlineData("targetIDs='3,4'", Old + " decals/rock other/rock")]
    public void SelectsByTypeInItsZoneOrByIDAnywhere(string selection, string paths)
    {
        // Decal 3 at x 100 lies outside the zone, and id 4 is an unknown entity. targetIDs reaches
        // decal 3 anyway, ignores id 4 and leaves the in-zone player and decal 2 unchanged.
        Level level = Maps.Load(Maps.Decal(2, 32) + Maps.Decal(3, 100) + "<e name='unknown' id='4' x='1' y='0'/>", Replace(0, "spritePath='characters/other' " + selection));
        Assert.Equal(paths, Paths(level.Player(), level.Named("CustomDecal"), level.Named("CustomDecal", 1)));
    }

    /// <summary>
    /// Images joins image paths onto spritePath with no separator and keeps subfolders.
    /// forceOldNames keeps Old's frame names, and Sprites nests each sprite's old folder under the
    /// new path.
    /// </summary>
    [Theory]
    [InlineData("None", false, New + " other/rock other/moss other/idle00 other/idle01 other/idle02")]
    [InlineData("All", false, New + " other/rock other/moss other/idle00 other/idle01 other/idle02")]
    [InlineData("Images", false, New + " otherrock othersub/moss other/idle00 other/idle01 other/idle02")]
    [InlineData("Images", true, "other/idle00 other/idle01 other/run00 otherrock othersub/moss other/idle00")]
    [InlineData("Sprites", false, "other/player/idle00 other/player/idle01 other/player/run00 other/rock other/moss other/ghost/idle00")]
    public void CommonBasePathAndForceOldNamesBuildTheNewPaths(string commonBasePath, bool forceOldNames, string paths)
    {
        Level level = Maps.Load(Maps.Decal(2, 72), Replace(60, $"spritePath='characters/other' onLoad='false' commonBasePath='{commonBasePath}' forceOldNames='{forceOldNames}'"));
        Entity decal = level.Named("CustomDecal");
        // A subfolder Image, a bank Sprite and a frameless bank Sprite let every mode meet each
        // kind of path. The frameless one adds nothing to any expected string.
        decal.Add(new Image(GFX.Game["decals/sub/moss"]));
        decal.Add(GFX.SpriteBank.Create("ghost"));
        decal.Add(GFX.SpriteBank.Create("empty"));
        Enter(level);
        Assert.Equal(paths, Paths(level.Player(), decal));
    }
}
