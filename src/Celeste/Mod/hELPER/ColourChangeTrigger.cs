using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.hELPER
{
    [CustomEntity("hELPER/ColourChangeTrigger")]
    class ColourChangeTrigger : Trigger
    {
        private readonly Color colour;

        /// <summary>
        /// Set once in the constructor; when false, every entity type inside the bounds is tinted.
        /// </summary>
        private readonly bool useAffectedTypes; // if affectedTypes is empty, this is false. otherwise, it is true!
        private readonly string[] affectedTypes; // types of entities affected by the colour change, stored as full names

        public ColourChangeTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            // get EntityData about colour change
            string unparsedARGB = data.Attr("colour").TrimStart('#');

            // parse colour from ARGB to Color (r, g, b) and alpha
            // The attribute must hold at least eight hex digits in AARRGGBB order after any
            // leading '#', or Substring throws. Example: "#80FF0000" gives alpha 128, red 255,
            // green 0, blue 0.
            int alpha = Convert.ToInt32(unparsedARGB.Substring(0, 2), 16);
            int red = Convert.ToInt32(unparsedARGB.Substring(2, 2), 16);
            int green = Convert.ToInt32(unparsedARGB.Substring(4, 2), 16);
            int blue = Convert.ToInt32(unparsedARGB.Substring(6, 2), 16);

            // Color takes (r, g, b, a), so the first parsed byte becomes alpha.
            colour = new Color(red, green, blue, alpha);

            // get EntityData about affected types
            affectedTypes = data.Attr("affectedTypes").Split(',').Distinct() // to get rid of duplicates
                .Where((s) => { return !s.Equals(""); }) // remove empty entries
                .ToArray();

            // An empty attribute splits to a single "" that the filter removes, leaving no types.
            useAffectedTypes = affectedTypes.Length != 0;
        }

        /// <summary>
        /// The tint is applied once, on awake, so only entities already inside the bounds at that
        /// moment are changed.
        /// </summary>
        public override void Awake(Scene scene)
        {
            base.Awake(scene);

            // colours the images that are attached to entities with type fullname contained in affectedTypes
            SceneAs<Level>().Entities
                .Where((Entity entity) =>
                {
                    // Only each entity's Position is tested, with edges included; the size of its
                    // collider is ignored.
                    return (!useAffectedTypes || affectedTypes.Contains(entity.GetType().FullName))
                    				// If the entity has an affected type, or type-checking is disabled, and
                    && entity.Position.X >= X && entity.Position.X <= X + Width
                    		// is within the current range of the trigger's X axis,
                    && entity.Position.Y >= Y && entity.Position.Y <= Y + Height;
                    		// and is within the current range of the trigger's Y axis,
                    		// that entity is affected by the colour change.     
                })
                .ToList()
                .Select((Entity boundedEntity) =>
                {
                    return boundedEntity.Components;
                })
                .Select((ComponentList list) =>
				{
                    return list
                            .Where((Component c) => { return c is Image; })
                            .Select((Component c) => { return c as Image; });
				})
                .Where(list => list.Count() > 0)
				.ToList() // uniquely identify encapsulating list (list of lists is awkward ...)
				.ForEach((IEnumerable<Image> list) =>
				{
					// Every Image component on a matching entity gets the colour, not just the
					// first one.
					list.ToList().ForEach(
						(Image i) => { i.SetColor(colour); } );
				} );
				

        }
    }
}
