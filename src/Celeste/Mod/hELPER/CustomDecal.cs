using System;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod.Entities;

namespace Celeste.Mod.hELPER
{
    /// <summary>
    /// The id in this attribute must match the entity name used in map data.
    /// </summary>
    [CustomEntity("hELPER/CustomDecal")]
	class CustomDecal : Entity
	{
		/*
			The origin point is the point used for the offset of the Custom Decal entity; it is the point 
			around which the decal will be centred.
		*/
		/// <summary>Origin point of the sprite (the point around which the sprite will be centred)</summary>
		public enum Origin { TopLeft, TopMiddle, TopRight, CentreLeft, CentreMiddle, CentreRight, BottomLeft, BottomMiddle, BottomRight };
		/// <summary>Array of origins to Vector2 offsets: returns the Vector2 offset of a given Origin point</summary>
		public Vector2[] OriginsToOffsets = { new Vector2(0, 0), new Vector2(0.5f, 0), new Vector2(1, 0),
											  new Vector2(0, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(1, 0.5f),
											  new Vector2(0, 1), new Vector2(0.5f, 1), new Vector2(1, 1) };

		// private variables only accessible within CustomDecal object
		private string spritePath; // string
		private bool flipX; // boolean
		private bool flipY; // boolean
		private float rotation;
		
		public Origin DecalOrigin;
		
		/// <summary>
		/// decalPath is looked up under "decals/" in the game atlas.
		/// </summary>
		public CustomDecal(EntityData data, Vector2 offset) : base(data.Position + offset)
		{
            // get information from EntityData variable; store it in private variables
            spritePath  = data.Attr("decalPath");
			flipX	    = data.Bool("flipX");
			flipY	    = data.Bool("flipY");
			rotation    = data.Float("rotation");
			// A missing attribute falls back to BottomMiddle; a name that isn't an Origin member
			// makes Enum.Parse throw.
			DecalOrigin = (Origin) Enum.Parse(typeof(Origin), data.Attr("decalOrigin", "BottomMiddle"));
			Depth       = data.Int("depth");
			
			// set variables together, add Image component to scene
			
			// get Texture for sprite
			MTexture tex = GFX.Game["decals/" + spritePath];
			
			// set parameters for Image
			Image image = new Image(tex);	
			// The enum value indexes OriginsToOffsets, so the table must stay in the same order as
			// Origin. Example: BottomRight (1, 1) on a 16x8 texture gives an origin of (16, 8).
			image.Origin = MultiplyPerElement(OriginsToOffsets[(int) DecalOrigin], 
				                              new Vector2(tex.Width, tex.Height)); // multiply in order to get 
				                                                                   // sprite origin at desired origin
			image.FlipX 	= flipX;
			image.FlipY 	= flipY;
			// Rotation and flips change only the drawn image; the hitbox set below is always an
			// unrotated box the size of the texture, offset by minus the same multipliers times
			// that size, so it lies where the unrotated image is drawn.
			image.Rotation 	= rotation;
			
			// finish beginning configuration of Entity
			Collider = new Hitbox(
				-OriginsToOffsets[(int) DecalOrigin].X * tex.Width,  // specify offset from entity X position of this entity's hitbox
				-OriginsToOffsets[(int) DecalOrigin].Y * tex.Height, // specify offset from entity Y position of this entity's hitbox
				tex.Width, 
				tex.Height);
				
			// Any player touching the hitbox is killed through OnPlayer.
			Add(new PlayerCollider(OnPlayer));
			
			// add the Image component to the scene
			Add(image);
		}
		
		public Vector2 MultiplyPerElement(Vector2 a, Vector2 b)
		{
			// result[i] = a[i] * b[i]
			return new Vector2(a.X * b.X, a.Y * b.Y);
		}

        private void OnPlayer(Player player) // kills player
        {
            // A zero vector gives the death no push direction.
            player.Die(Vector2.Zero);
        }
	}
}
