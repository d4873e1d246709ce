// The example host: does the game's part of loading the mod and a level, then plays the level
// with typed commands, one a line.
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using Celeste;
using Celeste.Mod.hELPER;
using Microsoft.Xna.Framework;
using Monocle;

public static class Program
{
    const string Usage = "usage: wait N | flag NAME on|off | move -1|0|1 | jump | at X Y | show";

    /// <summary>Fills GFX from &lt;textures&gt; and &lt;sprites&gt;, and makes a Level of &lt;level&gt;
    /// that is not loaded yet.</summary>
    public static Level LoadMap(XmlElement map)
    {
        // GFX.Game goes first because the sprite bank reads its textures from it, and both must be
        // filled before LoadLevel, whose Player takes its sprite from GFX.SpriteBank.
        GFX.Game = new Atlas((XmlElement)map.SelectSingleNode("textures"));
        GFX.SpriteBank = new SpriteBank(GFX.Game, (XmlElement)map.SelectSingleNode("sprites"));
        return new Level(new Session(new LevelData((XmlElement)map.SelectSingleNode("level"))));
    }

    public static void Main(string[] args)
    {
        XmlDocument map = new XmlDocument();
        map.Load(args[0]);
        Level level = LoadMap(map.DocumentElement);
        MainModule module = new MainModule();
        module.Load();
        level.LoadLevel();
        // Null when the level has no entry named player.
        Player player = level.Entities.FindFirst<Player>();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // An empty line gives no words, so FirstOrDefault is null and the usage line is
            // printed.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case "wait":
                        // "wait 3" runs three Update calls; zero or less runs none.
                        for (int frame = int.Parse(words[1]); frame > 0; frame--)
                        {
                            level.Update();
                        }
                        break;
                    // A third word other than on or off skips this case and prints the usage line.
                    case "flag" when words[2] == "on" || words[2] == "off":
                        level.Session.SetFlag(words[1], words[2] == "on");
                        break;
                    case "move":
                        // Math.Sign turns "move 5" into 1; the value holds until the next move.
                        Input.MoveX = Math.Sign(int.Parse(words[1]));
                        break;
                    case "jump":
                        // The press lasts exactly one Update, then is released.
                        Input.Jump = true;
                        level.Update();
                        Input.Jump = false;
                        break;
                    case "at":
                        // The invariant culture reads "1.5" the same on every system.
                        player.Position = new Vector2(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                        break;
                    case "show":
                        // Cleared first so only the lines from this Render are printed.
                        Draw.Lines.Clear();
                        level.Render();
                        Draw.Lines.ForEach(Console.WriteLine);
                        Console.WriteLine($"player at {player.Position} speed {player.Speed} dead {player.Dead}");
                        break;
                    default:
                        Console.WriteLine(Usage);
                        break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                // A bad number or too few words prints the usage line instead of ending the loop.
                Console.WriteLine(Usage);
            }
        }
        // Reached when ReadLine gives null at the end of input.
        module.Unload();
    }
}
