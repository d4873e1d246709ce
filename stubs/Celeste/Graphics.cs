// Stand-in for the engine's textures, atlases, images and sprites. There is no art: a texture is
// a path and a size, and drawing writes a line to Draw.Lines.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public static class Draw
    {
        /// <summary>One line for each thing drawn since the list was last cleared.</summary>
        public static readonly List<string> Lines = new List<string>();
    }

    public static class GFX
    {
        public static Atlas Game;
        public static SpriteBank SpriteBank;
    }

    public class MTexture
    {
        public readonly Atlas Atlas;
        public readonly string AtlasPath;
        public readonly int Width;
        public readonly int Height;

        public MTexture(Atlas atlas, string atlasPath, int width, int height)
        {
            Atlas = atlas;
            AtlasPath = atlasPath;
            Width = width;
            Height = height;
        }
    }

    public class Atlas
    {
        private readonly Dictionary<string, MTexture> textures = new Dictionary<string, MTexture>();

        /// <summary>Reads &lt;texture path="decals/rock" width="16" height="8"/&gt; children.</summary>
        public Atlas(XmlElement xml)
        {
            foreach (XmlElement texture in xml.SelectNodes("texture"))
            {
                string path = texture.GetAttribute("path");
                textures[path] = new MTexture(this, path, int.Parse(texture.GetAttribute("width")), int.Parse(texture.GetAttribute("height")));
            }
        }

        public MTexture this[string path] => textures[path];

        /// <summary>key00, key01, ... up to the first number missing.</summary>
        public List<MTexture> GetAtlasSubtextures(string key)
        {
            List<MTexture> list = new List<MTexture>();
            while (textures.TryGetValue(key + list.Count.ToString("00"), out MTexture texture))
            {
                list.Add(texture);
            }
            return list;
        }

        public MTexture GetAtlasSubtexturesAt(string key, int index) => GetAtlasSubtextures(key)[index];
    }

    public class Image : Component
    {
        public MTexture Texture;
        public Vector2 Origin;
        public bool FlipX;
        public bool FlipY;
        public float Rotation;
        public Color Color = Color.White;

        public Image(MTexture texture) : base(false, true)
        {
            Texture = texture;
        }

        public void SetColor(Color color)
        {
            Color = color;
        }

        public override void Render()
        {
            Draw.Lines.Add($"{Texture.AtlasPath} at {Entity.Position} origin {Origin} colour {Color} flipX {FlipX} flipY {FlipY} rotation {Rotation}");
        }
    }

    public class Sprite : Image
    {
        public class Animation
        {
            public float Delay;
            public MTexture[] Frames;
            public string Goto;
        }

        public string Path;
        public string CurrentAnimationID = "";
        public int CurrentAnimationFrame;
        private Dictionary<string, Animation> animations = new Dictionary<string, Animation>();
        private Atlas atlas;
        private float timer;

        /// <summary>Builds the animations of a sprite bank entry.</summary>
        internal Sprite(Atlas atlas, XmlElement xml) : base(null)
        {
            Active = true;
            this.atlas = atlas;
            Path = xml.GetAttribute("path");
            foreach (XmlElement anim in xml.SelectNodes("Anim"))
            {
                animations[anim.GetAttribute("id")] = new Animation
                {
                    Delay = float.Parse(anim.GetAttribute("delay"), CultureInfo.InvariantCulture),
                    Frames = GetFrames(anim.GetAttribute("path"), null)
                };
            }
        }

        public Dictionary<string, Animation> Animations => animations;

        private MTexture[] GetFrames(string path, int[] frames)
        {
            List<MTexture> all = atlas.GetAtlasSubtextures(Path + path);
            return frames == null ? all.ToArray() : frames.Select(i => all[i]).ToArray();
        }

        public void Play(string id)
        {
            PlayOffset(id, 0, false);
        }

        public void PlayOffset(string id, int offset, bool restart)
        {
            if (restart || CurrentAnimationID != id)
            {
                CurrentAnimationID = id;
                SetFrame(offset);
            }
        }

        public void Stop()
        {
            CurrentAnimationID = "";
        }

        private void SetFrame(int frame)
        {
            CurrentAnimationFrame = frame;
            Texture = animations[CurrentAnimationID].Frames[frame];
            // Resetting to zero drops the time past Delay; the engine subtracts Delay instead, so
            // the leftover carries into the next frame.
            timer = 0;
        }

        /// <summary>Loops the current animation, a frame every Delay seconds.</summary>
        public override void Update()
        {
            if (CurrentAnimationID != "" && (timer += Engine.DeltaTime) >= animations[CurrentAnimationID].Delay)
            {
                // Every animation loops in this stub and Goto is never read; the game's sprite
                // plays its Goto when an animation ends, or stops on the last frame when there is
                // none.
                SetFrame((CurrentAnimationFrame + 1) % animations[CurrentAnimationID].Frames.Length);
            }
        }
    }

    public class SpriteBank
    {
        private readonly Atlas atlas;
        private readonly XmlElement xml;

        /// <summary>Entries as in Sprites.xml:
        /// &lt;player path="characters/player/" start="idle"&gt;&lt;Anim id="idle" path="idle" delay="0.1"/&gt;&lt;/player&gt;</summary>
        public SpriteBank(Atlas atlas, XmlElement xml)
        {
            this.atlas = atlas;
            this.xml = xml;
        }

        public Sprite Create(string id)
        {
            XmlElement entry = (XmlElement)xml.SelectSingleNode(id);
            Sprite sprite = new Sprite(atlas, entry);
            sprite.Play(entry.GetAttribute("start"));
            return sprite;
        }
    }
}
