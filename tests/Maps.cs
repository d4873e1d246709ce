using System.Linq;
using System.Xml;
using Celeste;
using Celeste.Mod.hELPER;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Builds a level from a small inline map the way the example host does, with the
/// player at (16, 40) in a level placed at (8, 16).</summary>
static class Maps
{
    const string Textures = "characters/player/idle00 characters/player/idle01 characters/player/run00 characters/ghost/idle00 "
        + "characters/other/idle00 characters/other/idle01 characters/other/idle02 characters/other/run00 "
        + "characters/other/player/idle00 characters/other/player/idle01 characters/other/player/run00 characters/other/ghost/idle00 "
        + "decals/rock decals/sub/moss characters/other/rock characters/other/moss characters/otherrock characters/othersub/moss";
    const string Sprites = "<player path='characters/player/' start='idle'><Anim id='idle' path='idle' delay='0.1'/><Anim id='run' path='run' delay='0.1'/></player>"
        + "<ghost path='characters/ghost/' start='idle'><Anim id='idle' path='idle' delay='0.1'/></ghost><empty path='characters/empty/'/>";

    /// <summary>As in the host, the mod's module is created before any level loads.</summary>
    static Maps()
    {
        new MainModule();
    }

    public static Level Create(string entities, string triggers = "")
    {
        XmlDocument map = new XmlDocument();
        map.LoadXml($"<map><textures>{string.Concat(Textures.Split(' ').Select(p => $"<texture path='{p}' width='16' height='8'/>"))}</textures>"
            + $"<sprites>{Sprites}</sprites><level x='8' y='16'><entities><e name='player' id='1' x='16' y='40'/>{entities}</entities>"
            + $"<triggers>{triggers}</triggers></level></map>");
        return Program.LoadMap(map.DocumentElement);
    }

    public static Level Load(string entities, string triggers = "")
    {
        Level level = Create(entities, triggers);
        level.LoadLevel();
        return level;
    }

    /// <summary>A 16x8 decals/rock at y 24.</summary>
    public static string Decal(int id, int x, string more = "") => $"<e name='hELPER/CustomDecal' id='{id}' x='{x}' y='24' decalPath='rock' {more}/>";

    public static Player Player(this Level level) => level.Entities.FindFirst<Player>();

    public static Entity Named(this Level level, string typeName, int index = 0) => level.Entities.Where(e => e.GetType().Name == typeName).ElementAt(index);

    public static void Run(this Level level, int frames)
    {
        for (; frames > 0; frames--)
        {
            level.Update();
        }
    }

    /// <summary>Jumps from the given speed with Input.MoveX, and gives the new Speed.X.</summary>
    public static float Jump(this Level level, float speedX, int moveX)
    {
        level.Player().Speed.X = speedX;
        Input.MoveX = moveX;
        Input.Jump = true;
        level.Update();
        Input.Jump = false;
        Input.MoveX = 0;
        return level.Player().Speed.X;
    }

    /// <summary>Renders the level and gives the lines drawn.</summary>
    public static string[] RenderLines(this Level level)
    {
        Draw.Lines.Clear();
        level.Render();
        return Draw.Lines.ToArray();
    }

    /// <summary>The length of each ray of the light beams, left to right.</summary>
    public static float[] Rays(this Level level) => level.RenderLines().Where(l => l.StartsWith("beam")).Select(l => float.Parse(l.Split(' ')[^3])).ToArray();
}
