// Stand-in for Unity's entity package of the engine version the game uses (Unity.Entities): worlds
// holding managers, an EntityManager keeping each entity's component data, and GameObjectEntity,
// which gives a GameObject its entity while it is enabled.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Entities
{
    /// <summary>Marks a struct as entity component data.</summary>
    public interface IComponentData { }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => new Entity();

        public bool Equals(Entity o) => Index == o.Index && Version == o.Version;
        public override bool Equals(object o) => o is Entity e && Equals(e);
        public override int GetHashCode() => Index * 397 ^ Version;
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => "Entity(" + Index + ":" + Version + ")";
    }

    /// <summary>Creates and destroys entities and keeps one value per component type on each.</summary>
    public class EntityManager
    {
        private readonly Dictionary<int, Dictionary<Type, object>> _data = new Dictionary<int, Dictionary<Type, object>>();
        private readonly List<int> _versions = new List<int> { 0 };

        public Entity CreateEntity()
        {
            _versions.Add(1);
            var e = new Entity { Index = _versions.Count - 1, Version = 1 };
            _data[e.Index] = new Dictionary<Type, object>();
            return e;
        }

        /// <summary>The index stays retired; a stale Entity with it no longer exists.</summary>
        public void DestroyEntity(Entity entity)
        {
            if (!Exists(entity)) return;
            _data.Remove(entity.Index);
            _versions[entity.Index]++;
        }

        public bool Exists(Entity entity) =>
            entity.Index > 0 && entity.Index < _versions.Count && _versions[entity.Index] == entity.Version && _data.ContainsKey(entity.Index);

        private Dictionary<Type, object> Of(Entity entity)
        {
            if (!Exists(entity)) throw new ArgumentException("The entity does not exist.");
            return _data[entity.Index];
        }

        public bool HasComponent<T>(Entity entity) => Exists(entity) && _data[entity.Index].ContainsKey(typeof(T));

        public T GetComponentData<T>(Entity entity) where T : struct, IComponentData
        {
            object v;
            if (!Of(entity).TryGetValue(typeof(T), out v)) throw new ArgumentException("The entity has no component " + typeof(T).Name + ".");
            return (T)v;
        }

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData
        {
            var d = Of(entity);
            if (!d.ContainsKey(typeof(T))) throw new ArgumentException("The entity has no component " + typeof(T).Name + ".");
            d[typeof(T)] = componentData;
        }

        public void AddComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData
        {
            var d = Of(entity);
            if (d.ContainsKey(typeof(T))) throw new ArgumentException("The entity already has component " + typeof(T).Name + ".");
            d[typeof(T)] = componentData;
        }

        public void RemoveComponent<T>(Entity entity) { Of(entity).Remove(typeof(T)); }
    }

    /// <summary>A set of managers (systems and the EntityManager), one instance per type.</summary>
    public class World
    {
        private static World _active;
        private readonly Dictionary<Type, object> _managers = new Dictionary<Type, object>();

        public World(string name)
        {
            Name = name;
            _managers[typeof(EntityManager)] = new EntityManager();
        }

        public string Name { get; }

        /// <summary>The world the game's systems run in; a default one is made on first use, as the engine does at start-up.</summary>
        public static World Active
        {
            get { return _active ?? (_active = new World("Default World")); }
            set { _active = value; }
        }

        public T GetExistingManager<T>() where T : class
        {
            object m;
            return _managers.TryGetValue(typeof(T), out m) ? (T)m : null;
        }

        public T GetOrCreateManager<T>() where T : class, new()
        {
            T m = GetExistingManager<T>();
            if (m == null) _managers[typeof(T)] = m = new T();
            return m;
        }
    }

    /// <summary>Gives its GameObject an entity in World.Active while enabled; the entity is destroyed when it is disabled.</summary>
    public class GameObjectEntity : MonoBehaviour
    {
        [field: NonSerialized] public EntityManager EntityManager { get; private set; }
        [field: NonSerialized] public Entity Entity { get; private set; }

        internal override void OnEnabledChanged(bool on)
        {
            if (on)
            {
                EntityManager = World.Active.GetExistingManager<EntityManager>();
                Entity = EntityManager.CreateEntity();
            }
            else if (EntityManager != null)
            {
                EntityManager.DestroyEntity(Entity);
                EntityManager = null;
                Entity = Entity.Null;
            }
        }
    }
}
