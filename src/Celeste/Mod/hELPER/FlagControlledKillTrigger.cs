/*
 * Kills the player on every frame they stay inside the trigger. This happens always when no flag
 * is set, or otherwise only while the named session flag is true.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.hELPER
{

	[CustomEntity("hELPER/FlagControlledKillTrigger")]
	class FlagControlledKillTrigger : Trigger
	{
		
		public string AssignedFlag;


		public FlagControlledKillTrigger(EntityData data, Vector2 offset) : base(data, offset)
		{
			AssignedFlag = data.Attr("flag", "");
		}

		public override void OnStay(Player player)
		{
			if (AssignedFlag.Equals("") || SceneAs<Level>().Session.GetFlag(AssignedFlag))
			{
				player.Die(Vector2.Zero, false, true);
			}
		}
	}
}
