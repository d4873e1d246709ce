// Stand-in for the game's map data, session, level, triggers, player and light beam: only what
// the mod and the example host use, with no physics and no art.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class EntityData
    {
        public int ID;
        public string Name;
        public Vector2 Position;
        public int Width;
        public int Height;
        public Dictionary<string, string> Values = new Dictionary<string, string>();

        public string Attr(string key, string defaultValue = "") => Values.GetValueOrDefault(key, defaultValue);

        public bool Bool(string key, bool defaultValue = false) => Values.TryGetValue(key, out string s) ? bool.Parse(s) : defaultValue;

        public float Float(string key, float defaultValue = 0) => Values.TryGetValue(key, out string s) ? float.Parse(s, CultureInfo.InvariantCulture) : defaultValue;

        public int Int(string key, int defaultValue = 0) => Values.TryGetValue(key, out string s) ? int.Parse(s) : defaultValue;

        public T Enum<T>(string key, T defaultValue = default) where T : struct, Enum => Values.TryGetValue(key, out string s) ? System.Enum.Parse<T>(s) : defaultValue;
    }

    public class LevelData
    {
        public Vector2 Position;
        public List<EntityData> Entities;
        public List<EntityData> Triggers;

        /// <summary>Reads &lt;level x y&gt; with &lt;entities&gt; and &lt;triggers&gt;; in each child,
        /// name, id, x, y, width and height, and every other attribute goes to Values.</summary>
        public LevelData(XmlElement xml)
        {
            Position = new Vector2(Number(xml, "x"), Number(xml, "y"));
            Entities = Read(xml, "entities");
            Triggers = Read(xml, "triggers");
        }

        private static float Number(XmlElement xml, string name)
        {
            return xml.HasAttribute(name) ? float.Parse(xml.GetAttribute(name), CultureInfo.InvariantCulture) : 0;
        }

        private static List<EntityData> Read(XmlElement xml, string list)
        {
            return xml.SelectNodes(list + "/*").Cast<XmlElement>().Select(e => new EntityData
            {
                ID = (int)Number(e, "id"),
                Name = e.GetAttribute("name"),
                Position = new Vector2(Number(e, "x"), Number(e, "y")),
                Width = (int)Number(e, "width"),
                Height = (int)Number(e, "height"),
                Values = e.Attributes.Cast<XmlAttribute>().Where(a => !new[] { "name", "id", "x", "y", "width", "height" }.Contains(a.Name))
                    .ToDictionary(a => a.Name, a => a.Value)
            }).ToList();
        }
    }

    public class Session
    {
        public readonly LevelData LevelData;
        private readonly HashSet<string> flags = new HashSet<string>();

        public Session(LevelData levelData)
        {
            LevelData = levelData;
        }

        public bool GetFlag(string flag) => flags.Contains(flag);

        public void SetFlag(string flag, bool setTo = true)
        {
            if (setTo)
            {
                flags.Add(flag);
            }
            else
            {
                flags.Remove(flag);
            }
        }
    }

    public class Level : Scene
    {
        public readonly Session Session;

        public Level(Session session)
        {
            Session = session;
        }

        public Vector2 LevelOffset => Session.LevelData.Position;

        /// <summary>Creates "player" as the Player, and any other name as the type whose
        /// [CustomEntity] lists it in an assembly that references the game. Names with no type are
        /// left out.</summary>
        public void LoadLevel()
        {
            Dictionary<string, Type> types = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(Level).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => (t.GetCustomAttribute<CustomEntityAttribute>()?.IDs ?? new string[0]).Select(id => (id, t)))
                .ToDictionary(p => p.id, p => p.t);
            List<Entity> added = new List<Entity>();
            foreach (EntityData data in Session.LevelData.Entities.Concat(Session.LevelData.Triggers))
            {
                if (data.Name == "player")
                {
                    added.Add(new Player(data.Position + LevelOffset));
                }
                else if (types.TryGetValue(data.Name, out Type type))
                {
                    added.Add((Entity)Activator.CreateInstance(type, data, LevelOffset));
                }
            }
            added.ForEach(Entities.Add);
            added.ForEach(e => e.Added(this));
            added.ForEach(e => e.Awake(this));
        }
    }

    public class Trigger : Entity
    {
        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(0, 0, data.Width, data.Height);
        }

        public virtual void OnEnter(Player player)
        {
        }

        public virtual void OnStay(Player player)
        {
        }

        public virtual void OnLeave(Player player)
        {
        }
    }

    public static class Input
    {
        /// <summary>
        /// Plain fields set by hand in this stub; in the game MoveX is a virtual axis and Jump a
        /// virtual button, both read from the controller every frame.
        /// </summary>
        public static int MoveX;
        /// <summary>Pressed for one frame.</summary>
        public static bool Jump;
    }

    public class PlayerCollider : Component
    {
        public Action<Player> OnCollide;

        public PlayerCollider(Action<Player> onCollide) : base(false, false)
        {
            OnCollide = onCollide;
        }
    }

    public class Player : Entity
    {
        public Vector2 Speed;
        public bool Dead;
        public readonly Sprite Sprite;
        private int moveX;
        private readonly HashSet<Trigger> triggersInside = new HashSet<Trigger>();

        public Player(Vector2 position) : base(position)
        {
            Collider = new Hitbox(-4, -11, 8, 11);
            Add(Sprite = GFX.SpriteBank.Create("player"));
        }

        /// <summary>
        /// This stub only sets Dead, ignores its arguments and returns nothing; the game's Die
        /// returns a PlayerDeadBody and, unless evenIfInvincible is set, does nothing while the
        /// invincibility assist is on.
        /// </summary>
        public void Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true)
        {
            Dead = true;
        }

        /// <summary>
        /// particles and playSfx are ignored in this stub; in the game they decide whether the jump
        /// makes dust and plays its sound.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump(bool particles = true, bool playSfx = true)
        {
            Speed.X += 40f * moveX;
            Speed.Y = -105f;
        }

        public override void Update()
        {
            base.Update();
            if (Dead)
            {
                return;
            }
            moveX = Input.MoveX;
            if (Input.Jump)
            {
                Jump();
            }
            foreach (Trigger trigger in Scene.Entities.OfType<Trigger>().Where(t => t.Active).ToList())
            {
                if (Collider.Collide(trigger.Collider))
                {
                    if (triggersInside.Add(trigger))
                    {
                        trigger.OnEnter(this);
                    }
                    trigger.OnStay(this);
                }
                else if (triggersInside.Remove(trigger))
                {
                    trigger.OnLeave(this);
                }
            }
            foreach (Entity entity in Scene.Entities.Where(e => e != this && e.Collider != null && Collider.Collide(e.Collider)).ToList())
            {
                entity.Components.OfType<PlayerCollider>().ToList().ForEach(c => c.OnCollide(this));
            }
        }
    }

    public class LightBeam : Entity
    {
        public int LightWidth;
        public int LightLength;

        /// <summary>
        /// Only width and height are read in this stub; the game's beam also takes its rotation
        /// from the data.
        /// </summary>
        public LightBeam(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            LightWidth = data.Width;
            LightLength = data.Height;
        }

        /// <summary>A ray 4 px wide in the middle of each 8 px column, at offsets from the beam's
        /// centre.</summary>
        public override void Render()
        {
            base.Render();
            for (int column = 0; column < LightWidth / 8; column++)
            {
                DrawTexture(column * 8 + 4 - LightWidth / 2f, 4, LightLength, 1f);
            }
        }

        /// <summary>Runs the On.Celeste.LightBeam.DrawTexture hooks, each handed the next as orig,
        /// around the plain draw.</summary>
        private void DrawTexture(float offset, float width, float length, float alpha)
        {
            On.Celeste.LightBeam.orig_DrawTexture draw = (self, o, w, l, a) =>
                Draw.Lines.Add($"beam at {self.Position} ray offset {o} width {w} length {l} alpha {a}");
            foreach (On.Celeste.LightBeam.hook_DrawTexture hook in On.Celeste.LightBeam.Hooks?.GetInvocationList() ?? new Delegate[0])
            {
                On.Celeste.LightBeam.orig_DrawTexture next = draw;
                draw = (self, o, w, l, a) => hook(next, self, o, w, l, a);
            }
            draw(this, offset, width, length, alpha);
        }
    }
}
