// Stand-in for the game's mod loader (its module base, logger and entity attribute) and for the
// hook classes that it generates for the game's methods.
using System;
using System.Collections.Generic;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public abstract void Load();

        public abstract void Unload();
    }

    public static class Logger
    {
        public static void Log(string tag, string message)
        {
            // Every message is printed straight to the console in this stub; Everest's
            // Logger.Log(tag, message) writes it to its log at verbose level.
            Console.WriteLine($"[{tag}] {message}");
        }
    }
}

namespace Celeste.Mod.Entities
{
    /// <summary>The map names that the level loader creates this entity for.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute
    {
        public readonly string[] IDs;

        public CustomEntityAttribute(params string[] ids)
        {
            IDs = ids;
        }
    }
}

namespace On.Celeste
{
    public static class LightBeam
    {
        public delegate void orig_DrawTexture(global::Celeste.LightBeam self, float offset, float width, float length, float alpha);
        public delegate void hook_DrawTexture(orig_DrawTexture orig, global::Celeste.LightBeam self, float offset, float width, float length, float alpha);

        internal static hook_DrawTexture Hooks;

        public static event hook_DrawTexture DrawTexture
        {
            add => Hooks += value;
            remove => Hooks -= value;
        }
    }
}

namespace IL.Celeste
{
    public static class Player
    {
        private static readonly Dictionary<ILContext.Manipulator, ILHook> hooks = new Dictionary<ILContext.Manipulator, ILHook>();

        public static event ILContext.Manipulator Jump
        {
            add => hooks[value] = new ILHook(typeof(global::Celeste.Player).GetMethod(nameof(Jump)), value);
            remove
            {
                if (hooks.Remove(value, out ILHook hook))
                {
                    hook.Dispose();
                }
            }
        }
    }
}
