using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;

namespace Celeste.Mod.hELPER
{
    class IDTracker : Component
    {
        // Component "attaches" to an Entity and should be used to store information about it
        // for use in another class. Components can also provide additional behaviour, but for 
        // our purposes we just need to be able to store the entities easily.

        // Components need an entity to attach to, so they must not be added as entity data

        private int[] IDs; // array
        private Dictionary<int, Entity> entities; // key-value pair of type (int, Entity)

        public IDTracker(int[] IDs) : this(true, false, IDs) { }

        public IDTracker(bool active, bool visible, int[] IDs) : base(active, visible)
        {
            this.IDs = IDs;
        }

        /// <summary>
        /// The map is built once, on attach; every method below expects Added to have run first.
        /// </summary>
        public override void Added(Entity entity)
        {
            // Each listed ID that exists in the level data maps to the first entity whose position
            // equals that data's position plus LevelOffset, or to null if none matches. IDs absent
            // from the level data get no key, and a duplicate data ID would make ToDictionary
            // throw.
            base.Added(entity);

            // assign the entities when added to scene

            // linq stuff:
            entities = entity.SceneAs<Level>()
                .Session.LevelData
                    .Entities
                        .Where((EntityData data) => { return IDs.Contains(data.ID); })
                            .ToDictionary(data => data.ID, data => base.SceneAs<Level>()
                                                                    .Entities
                                                                        .Where((Entity e) => e.Position == data.Position + SceneAs<Level>().LevelOffset)
                                                                            .FirstOrDefault());
        }

        public bool HasID(int ID)
        {
            // An ID whose entity wasn't found counts as absent.
            return entities.ContainsKey(ID) && entities[ID] != null;
        }

        public Entity FetchEntityByID(int ID)
        {
            if (HasID(ID))
                return entities[ID];
            return null;
        }

        public bool HasEntity(Entity e)
        {
            // ContainsValue scans every entry.
            return entities.ContainsValue(e);
        }

        public int? FetchEntityID(Entity e)
        {
            // If one entity sits under several IDs, the first pair found wins.
            if (HasEntity(e))
                return entities.Where((pair) => { return pair.Value == e; }).FirstOrDefault().Key;
            return null;
        }

        public override string ToString()
        {
            return entities.Values
                .Aggregate("", (acc, e) => { return acc + e?.ToString(); });
        }
    }
}
