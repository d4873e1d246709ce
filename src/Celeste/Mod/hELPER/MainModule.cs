/*
 * Registers the mod with Everest and keeps the constructed module in a static field. Load attaches
 * a detour on light-beam drawing and an IL hook on player jumps, and Unload detaches the same two
 * handlers.
 */
using Celeste;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.hELPER
{
	public class MainModule : EverestModule
	{

		public static MainModule Instance;

		public MainModule()
		{
			Instance = this;
		}
		
		public override void Load()
		{
			On.Celeste.LightBeam.DrawTexture += FlagControlledLightBeam.DrawTextureHook;
			IL.Celeste.Player.Jump += ReverseBhopController.JumpHook;
		}

		public override void Unload()
		{
			On.Celeste.LightBeam.DrawTexture -= FlagControlledLightBeam.DrawTextureHook;
			IL.Celeste.Player.Jump -= ReverseBhopController.JumpHook;
		}
	}
}
