// Stand-in for the game engine's scene, entity and component model: lists, update order and
// box collisions, as far as the mod and the example host use them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public static class Engine
    {
        /// <summary>
        /// Fixed at a 60th of a second in this stub; the engine sets DeltaTime every frame from the
        /// elapsed time scaled by its time rate.
        /// </summary>
        public static float DeltaTime = 1f / 60f;
    }

    public class Scene
    {
        public readonly EntityList Entities = new EntityList();

        public virtual void Update()
        {
            foreach (Entity entity in Entities.Where(e => e.Active).ToList())
            {
                entity.Update();
            }
        }

        /// <summary>Higher Depth is drawn first, so it ends up behind.</summary>
        public virtual void Render()
        {
            foreach (Entity entity in Entities.OrderByDescending(e => e.Depth).ToList())
            {
                entity.Render();
            }
        }
    }

    public class EntityList : IEnumerable<Entity>
    {
        private readonly List<Entity> entities = new List<Entity>();

        /// <summary>
        /// Adds at once and calls neither Added nor Awake, unlike the engine's list, which queues
        /// the entity and calls both when its lists are next updated.
        /// </summary>
        internal void Add(Entity entity)
        {
            entities.Add(entity);
        }

        public T FindFirst<T>() where T : Entity
        {
            return entities.OfType<T>().FirstOrDefault();
        }

        public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ComponentList : IEnumerable<Component>
    {
        internal readonly List<Component> Components = new List<Component>();

        public IEnumerator<Component> GetEnumerator() => Components.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Entity
    {
        public Vector2 Position;
        public bool Active = true;
        public int Depth;
        public Scene Scene;
        public readonly ComponentList Components = new ComponentList();
        private Collider collider;

        public Entity(Vector2 position)
        {
            Position = position;
        }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => collider?.Width ?? 0;
        public float Height => collider?.Height ?? 0;
        public Vector2 Center => collider == null ? Position : Position + collider.Position + new Vector2(Width, Height) / 2;

        public Collider Collider
        {
            get => collider;
            // Setting null throws here, because the new collider's Entity is set without a check;
            // the engine accepts null and leaves the entity without a collider.
            set
            {
                collider = value;
                collider.Entity = this;
            }
        }

        public T SceneAs<T>() where T : Scene => Scene as T;

        public virtual void Added(Scene scene)
        {
            Scene = scene;
        }

        public virtual void Awake(Scene scene)
        {
        }

        public virtual void Update()
        {
            foreach (Component component in Components.Where(c => c.Active).ToList())
            {
                component.Update();
            }
        }

        public virtual void Render()
        {
            foreach (Component component in Components.Where(c => c.Visible).ToList())
            {
                component.Render();
            }
        }

        public void Add(Component component)
        {
            Components.Components.Add(component);
            component.Added(this);
        }

        public void Remove(Component component)
        {
            Components.Components.Remove(component);
        }

        public bool CollidePoint(Vector2 point) => collider?.Collide(point) ?? false;
    }

    public class Component
    {
        public Entity Entity;
        public bool Active;
        public bool Visible;

        public Component(bool active, bool visible)
        {
            Active = active;
            Visible = visible;
        }

        public T SceneAs<T>() where T : Scene => Entity?.SceneAs<T>();

        public virtual void Added(Entity entity)
        {
            Entity = entity;
        }

        public virtual void Update()
        {
        }

        public virtual void Render()
        {
        }
    }

    /// <summary>Position is the box's offset from its entity's Position.</summary>
    public class Collider
    {
        public Entity Entity;
        public Vector2 Position;
        public float Width;
        public float Height;

        public Vector2 TopLeft => Entity.Position + Position;

        public bool Collide(Vector2 point)
        {
            return point.X >= TopLeft.X && point.Y >= TopLeft.Y && point.X < TopLeft.X + Width && point.Y < TopLeft.Y + Height;
        }

        public bool Collide(Collider other)
        {
            return TopLeft.X < other.TopLeft.X + other.Width && other.TopLeft.X < TopLeft.X + Width
                && TopLeft.Y < other.TopLeft.Y + other.Height && other.TopLeft.Y < TopLeft.Y + Height;
        }
    }

    public class Hitbox : Collider
    {
        public Hitbox(float x, float y, float width, float height)
        {
            Position = new Vector2(x, y);
            Width = width;
            Height = height;
        }
    }
}
