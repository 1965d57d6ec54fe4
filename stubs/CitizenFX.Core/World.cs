// Stand-in for the FiveM (CitizenFX) game types: Vector3, Control, entities and their state bags,
// World, Game and Player. WorldEntity is the stand-in's own record of an entity in its one world.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CitizenFX.Core
{
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    /// <summary>
    /// Empty here, unlike CitizenFX's Control, which names the game's controls.
    /// </summary>
    public enum Control { }

    public enum EntityKind { Ped, Vehicle, Object }

    public class WorldEntity
    {
        public int Handle, NetworkId;
        public EntityKind Kind;
        public uint Model, Weapon;
        public Vector3 Rotation;
        public bool Collision = true, Frozen;
        public int Alpha = 255;
        public WorldEntity AttachedTo;
        public int AttachBone = -1;
        public Vector3 AttachOffset;
        public readonly StateBag State = new StateBag();
        Vector3 position;

        public Vector3 Position
        {
            get => AttachedTo == null ? position : AttachedTo.Offset(AttachOffset);
            set => position = value;
        }

        // A point given in this entity's own axes (Y ahead), turned by its heading.
        public Vector3 Offset(Vector3 offset)
        {
            // Only the heading (Rotation.Z) turns the offset; pitch and roll are ignored. Heading
            // 90 with offset (0, 4, 0) gives X - 4, Y + 0 from the origin.
            double heading = Rotation.Z * Math.PI / 180, cos = Math.Cos(heading), sin = Math.Sin(heading);
            var origin = Position;
            return new Vector3(origin.X + (float)(offset.X * cos - offset.Y * sin), origin.Y + (float)(offset.X * sin + offset.Y * cos), origin.Z + offset.Z);
        }
    }

    public class StateBag
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public object Get(string key) => values.TryGetValue(key, out var value) ? value : null;
        /// <summary>
        /// The replicated flag is ignored: a value is kept only in this bag, which server and
        /// client scripts share since they see one world.
        /// </summary>
        public void Set(string key, object value, bool replicated) => values[key] = value;
    }

    public class Entity
    {
        public Entity(int handle) { Handle = handle; }
        WorldEntity Data => Host.Current.Get(Handle);

        public int Handle { get; }
        public bool Exists() => Data != null;
        public int NetworkId => Data?.NetworkId ?? 0;
        public Vector3 Position => Data.Position;
        public Vector3 Rotation { get => Data.Rotation; set => Data.Rotation = value; }
        public StateBag State => Data?.State ?? new StateBag();
    }

    public class Prop : Entity { public Prop(int handle) : base(handle) { } }

    public class Vehicle : Entity { public Vehicle(int handle) : base(handle) { } }

    public class Ped : Entity
    {
        public Ped(int handle) : base(handle) { }
        WorldEntity Seat => Host.Current.Get(Handle)?.AttachedTo;
        public bool IsInVehicle() => Seat?.Kind == EntityKind.Vehicle;
        public Vehicle CurrentVehicle => IsInVehicle() ? new Vehicle(Seat.Handle) : null;
    }

    public class Player
    {
        public string Handle { get; internal set; }
        public int ServerId => int.Parse(Handle);
        public Ped Character => new Ped(PedHandle);
        internal int PedHandle;
        internal bool HasClient;

        // What FXServer and Discord hold for this player; the host sets them.
        public readonly List<string> Identifiers = new List<string>();
        public readonly HashSet<string> Aces = new HashSet<string>();
        public readonly List<string> DiscordRoles = new List<string>();

        public void TriggerEvent(string eventName, params object[] args) => Host.Current.ClientEvent(this, eventName, args);
    }

    public static class World
    {
        public static Prop[] GetAllProps() =>
            Host.Current.Entities.Where(e => e.Kind == EntityKind.Object).Select(e => new Prop(e.Handle)).ToArray();
    }

    public static class Game
    {
        public static Player Player => Host.Current.LocalPlayer;
        public static Ped PlayerPed => Player.Character;
    }
}
