// Stand-in for the ScriptHookVDotNet v3 world API (entities, models, World): a plain world where entities
// keep their position, heading and speed, and a driven vehicle moves each frame (StandIn.BeginFrame).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public enum PedHash : uint
    {
        Michael = 0x0D7114C9,
        Franklin = 0x9B22DBAF,
        Trevor = 0x9B810FA2,
    }

    public enum MaterialHash : uint
    {
        None = 0,
        Tarmac = 1187676648,
    }

    public enum Weather
    {
        Clear = 1,
        Foggy = 4,
        Raining = 6,
        ThunderStorm = 7,
        Clearing = 8,
        Snowing = 10,
        Blizzard = 11,
        Snowlight = 12,
        Christmas = 13,
    }

    [Flags]
    public enum VehicleDrivingFlags : uint
    {
        None = 0,
        AvoidVehicles = 4,
        AvoidEmptyVehicles = 8,
        AvoidObjects = 32,
        AllowWrongWay = 512,
        AllowMedianCrossing = 262144,
    }

    public enum VehicleSeat
    {
        Driver = -1,
    }

    public enum Gender
    {
        Male,
        Female,
    }

    public enum Relationship
    {
        Neutral = 3,
        Hate = 5,
    }

    public enum Bone
    {
        IKHead = 12844,
    }

    public enum BlipColor
    {
        White = 0,
        Brown = 21,
        Azure = 26,
        BlueLight = 38,
        OrangeLight = 44,
        PurpleLight = 50,
    }

    public enum CheckpointIcon
    {
        CylinderSingleArrow = 0,
    }

    [Flags]
    public enum IntersectFlags
    {
        Map = 1,
    }

    public enum GetGroundHeightMode
    {
        Normal,
    }

    /// <summary>A model, named by its hash; every non-zero model is valid and loads at once. A class, as the mod passes null for it.</summary>
    public sealed class Model : IEquatable<Model>
    {
        private static readonly HashSet<int> bicycles = new HashSet<int>(new[] { "SCORCHER", "TRIBIKE", "TRIBIKE2", "TRIBIKE3", "FIXTER", "CRUISER", "BMX" }.Select(n => new Model(n).Hash));

        public Model(int hash)
        {
            Hash = hash;
        }

        /// <summary>Hashes the lower-case name with Jenkins one-at-a-time, as the game does.</summary>
        public Model(string name)
        {
            uint h = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                h += c;
                h += h << 10;
                h ^= h >> 6;
            }
            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            Hash = unchecked((int)h);
        }

        public Model(PedHash hash) : this(unchecked((int)hash))
        {
        }

        public int Hash { get; }
        public bool IsValid => Hash != 0;
        public bool IsInCdImage => Hash != 0;
        public bool IsLoaded => Hash != 0;
        public bool IsBicycle => bicycles.Contains(Hash);
        public bool Request() => IsValid;
        public bool Request(int timeout) => IsValid;
        public void MarkAsNoLongerNeeded() { }

        public static implicit operator Model(PedHash hash) => new Model(hash);
        public static bool operator ==(Model a, Model b) => a?.Hash == b?.Hash;
        public static bool operator !=(Model a, Model b) => !(a == b);
        public bool Equals(Model m) => m?.Hash == Hash;
        public override bool Equals(object obj) => obj is Model m && Equals(m);
        public override int GetHashCode() => Hash;
    }

    /// <summary>A thing in the world; exists until deleted.</summary>
    public abstract class Entity
    {
        internal Vector3 position;
        internal float speed;
        private bool deleted;

        internal Entity(Model model, Vector3 position, float heading)
        {
            Model = model;
            this.position = position;
            Heading = heading;
            lock (StandIn.Sync)
            {
                Handle = ++StandIn.NextHandle;
                StandIn.Entities.Add(this);
            }
        }

        public int Handle { get; }
        public Model Model { get; internal set; }
        public virtual Vector3 Position { get => position; set => position = value; }
        public virtual float Heading { get; set; }
        public virtual float Speed { get => speed; set => speed = value; }
        public Vector3 ForwardVector => Vector3.FromHeading(Heading);
        public Vector3 Velocity => ForwardVector * Speed;
        /// <summary>
        /// This is fixed at false in this stub, unlike SHVDN, which reports whether the entity is
        /// off the ground.
        /// </summary>
        public bool IsInAir => false;
        public bool IsDead { get; protected set; }
        /// <summary>
        /// This stays true until Delete is called on this object. In SHVDN the game can also remove
        /// an entity, and Exists then turns false.
        /// </summary>
        public bool Exists() => !deleted;
        public bool IsInRange(Vector3 position, float range) => Position.DistanceTo(position) < range;
        /// <summary>
        /// The blip made here is not linked to the entity and is never shown, unlike SHVDN, where
        /// the blip is attached to the entity in the game.
        /// </summary>
        public Blip AddBlip() => new Blip();
        public void MarkAsNoLongerNeeded() { }

        public void Delete()
        {
            deleted = true;
            lock (StandIn.Sync)
                StandIn.Entities.Remove(this);
        }
    }

    /// <summary>A character; in a vehicle it has the vehicle's position.</summary>
    public sealed class Ped : Entity
    {
        internal Vehicle vehicle;

        internal Ped(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
        }

        public TaskInvoker Task { get; } = new TaskInvoker();
        public PedBoneCollection Bones => new PedBoneCollection(this);
        public Vehicle CurrentVehicle => vehicle != null && vehicle.Exists() ? vehicle : null;
        public override Vector3 Position { get => CurrentVehicle?.Position ?? position; set { LeaveVehicle(); position = value; } }
        public override float Heading { get => CurrentVehicle?.Heading ?? base.Heading; set => base.Heading = value; }
        public override float Speed { get => CurrentVehicle?.Speed ?? speed; set => speed = value; }
        public bool IsOnFoot => CurrentVehicle == null;
        /// <summary>
        /// These ped states are fixed values in this stub (never running, fighting or shooting;
        /// always human and male), unlike SHVDN, which reads them from the game.
        /// </summary>
        public bool IsRunning => false;
        public bool IsHuman => true;
        public bool IsInCombat => false;
        public bool IsInMeleeCombat => false;
        public bool IsShooting => false;
        public Gender Gender => Gender.Male;
        public bool IsInvincible { get; set; }
        public float MaxDrivingSpeed { get; set; }
        public float DrivingSpeed { get => Task.speed; set => Task.speed = value; }
        public bool IsInVehicle() => CurrentVehicle != null;
        public bool IsInVehicle(Vehicle vehicle) => vehicle != null && CurrentVehicle == vehicle;
        /// <summary>
        /// This always returns Neutral, whatever the two peds are, unlike SHVDN, which returns the
        /// game's relationship between them.
        /// </summary>
        public Relationship GetRelationshipWithPed(Ped ped) => Relationship.Neutral;
        public void Kill() => IsDead = true;
        public void PlayAmbientSpeech(string speechName) { }

        public void SetIntoVehicle(Vehicle vehicle, VehicleSeat seat)
        {
            LeaveVehicle();
            this.vehicle = vehicle;
            if (seat == VehicleSeat.Driver)
                vehicle.driver = this;
        }

        private void LeaveVehicle()
        {
            if (CurrentVehicle != null)
                position = vehicle.Position;
            if (vehicle?.driver == this)
                vehicle.driver = null;
            vehicle = null;
        }
    }

    /// <summary>A vehicle; with a driver it moves each frame.</summary>
    public sealed class Vehicle : Entity
    {
        internal Ped driver;

        internal Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
        }

        public Ped Driver => driver != null && driver.Exists() && driver.vehicle == this ? driver : null;
        public float ForwardSpeed { get => speed; set => speed = value; }
        public float SteeringAngle { get; set; }
        public bool IsBicycle => Model.IsBicycle;
        public VehicleModCollection Mods { get; } = new VehicleModCollection();
        /// <summary>
        /// This only marks the vehicle dead, with no explosion and no damage to anything nearby,
        /// unlike the game.
        /// </summary>
        public void Explode() => IsDead = true;
        public Ped CreateRandomPedOnSeat(VehicleSeat seat) => CreatePedOnSeat(seat, StandIn.RandomPed);

        public bool PlaceOnGround()
        {
            position.Z = StandIn.Ground(position.Y);
            return true;
        }

        public Ped CreatePedOnSeat(VehicleSeat seat, Model model)
        {
            Ped ped = new Ped(model, position, Heading);
            ped.SetIntoVehicle(this, seat);
            return ped;
        }

        /// <summary>Moves toward the driver's DriveTo target at the task's speed, or else along the heading.</summary>
        internal void Step(float dt)
        {
            if (Driver == null)
                return;
            TaskInvoker task = driver.Task;
            float distance = speed * dt;
            if (task.Target is Vector3 target)
            {
                Vector3 to = target - position;
                to.Z = 0;
                Heading = to.ToHeading();
                speed = task.speed;
                distance = System.Math.Min(task.speed * dt, to.Length());
                if (to.Length() - distance <= task.radius)
                {
                    task.Target = null;
                    speed = 0;
                }
            }
            position += ForwardVector * distance;
            position.Z = StandIn.Ground(position.Y);
        }
    }

    public sealed class Prop : Entity
    {
        internal Prop(Model model, Vector3 position) : base(model, position, 0)
        {
        }
    }

    public sealed class Blip
    {
        private bool deleted;

        public string Name { get; set; }
        public BlipColor Color { get; set; }
        public bool Exists() => !deleted;
        public void Delete() => deleted = true;
    }

    public sealed class Checkpoint
    {
        private bool deleted;

        internal Checkpoint(Vector3 position)
        {
            Position = position;
        }

        public Vector3 Position { get; set; }
        public bool Exists() => !deleted;
        public void Delete() => deleted = true;
    }

    public sealed class VehicleModCollection
    {
        public Color CustomPrimaryColor { get; set; }
    }

    public sealed class PedBoneCollection
    {
        private readonly Ped ped;

        internal PedBoneCollection(Ped ped)
        {
            this.ped = ped;
        }

        /// <summary>
        /// Every bone gives the same point, 0.7 m above the ped's position, unlike SHVDN, which
        /// returns each bone's own world position.
        /// </summary>
        public PedBone this[Bone bone] => new PedBone(ped.Position + new Vector3(0, 0, 0.7f));
    }

    public sealed class PedBone
    {
        internal PedBone(Vector3 position)
        {
            Position = position;
        }

        public Vector3 Position { get; }
    }

    /// <summary>A ped's tasks; only DriveTo has an effect (the vehicle drives to the target).</summary>
    public sealed class TaskInvoker
    {
        internal Vector3? Target;
        internal float speed;
        internal float radius;

        public void ClearAll() => Target = null;
        public void RunTo(Vector3 position) { }
        public void StartScenarioInPlace(string name, int playEnterAnim, bool playExitAnim) { }

        public void DriveTo(Vehicle vehicle, Vector3 target, float speed, VehicleDrivingFlags drivingFlags, float radius)
        {
            Target = target;
            this.speed = speed;
            this.radius = radius;
        }
    }

    public struct RaycastResult
    {
        public bool DidHit { get; internal set; }
        public MaterialHash MaterialHash { get; internal set; }
    }

    /// <summary>The player; its character exists from the start, its name comes from GTA_PLAYER_NAME ("Player" without it).</summary>
    public sealed class Player
    {
        internal Player(Ped character)
        {
            Character = character;
        }

        public int Handle => 0;
        public Ped Character { get; }
        public string Name => Environment.GetEnvironmentVariable("GTA_PLAYER_NAME") ?? "Player";

        public bool ChangeModel(Model model)
        {
            Character.Model = model;
            return true;
        }
    }

    /// <summary>The world: ground height rises by StandIn.Grade percent along +Y; distances are straight lines.</summary>
    public static class World
    {
        /// <summary>
        /// This is always Clear in this stub, unlike SHVDN, which reads the current weather from
        /// the game.
        /// </summary>
        public static Weather Weather => Weather.Clear;
        public static Vector3 WaypointPosition { get => StandIn.Waypoint ?? Vector3.Zero; set => StandIn.Waypoint = value; }
        public static void RemoveWaypoint() => StandIn.Waypoint = null;
        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f) => new Vehicle(model, position, heading);
        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f) => new Ped(model, position, heading);
        public static Ped CreateRandomPed(Vector3 position) => new Ped(StandIn.RandomPed, position, 0);
        /// <summary>
        /// The rotation and the dynamic flag are ignored here. The prop only gets the ground height
        /// when placeOnGround is set.
        /// </summary>
        public static Prop CreateProp(Model model, Vector3 position, Vector3 rotation, bool dynamic, bool placeOnGround) => new Prop(model, placeOnGround ? new Vector3(position.X, position.Y, StandIn.Ground(position.Y)) : position);
        /// <summary>
        /// The icon, pointTo, radius and colour are dropped. Only the position is kept, and nothing
        /// is drawn.
        /// </summary>
        public static Checkpoint CreateCheckpoint(CheckpointIcon icon, Vector3 position, Vector3 pointTo, float radius, Color color) => new Checkpoint(position);
        public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius) => All<Vehicle>(v => v.IsInRange(position, radius));
        public static Ped[] GetNearbyPeds(Ped ped, float radius) => All<Ped>(p => p != ped && p.IsInRange(ped.Position, radius));
        public static float GetGroundHeight(Vector2 position) => StandIn.Ground(position.Y);
        public static bool GetGroundHeight(Vector3 position, out float height, GetGroundHeightMode mode = GetGroundHeightMode.Normal)
        {
            height = StandIn.Ground(position.Y);
            return true;
        }
        public static float GetDistance(Vector3 origin, Vector3 destination) => origin.DistanceTo(destination);
        public static float CalculateTravelDistance(Vector3 origin, Vector3 destination) => origin.DistanceTo(destination);
        /// <summary>
        /// This keeps X and Y and only sets Z to the ground height, unlike SHVDN, which moves the
        /// point to a nearby street.
        /// </summary>
        public static Vector3 GetNextPositionOnStreet(Vector3 position) => new Vector3(position.X, position.Y, StandIn.Ground(position.Y));
        /// <summary>
        /// This draws nothing and adds no line to the frame draw list, unlike SHVDN, which draws
        /// the line in the game.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }

        /// <summary>Hits the ground (tarmac) when the segment crosses it.</summary>
        public static RaycastResult Raycast(Vector3 source, Vector3 target, IntersectFlags options, Entity ignoreEntity = null)
        {
            bool hit = source.Z >= StandIn.Ground(source.Y) && target.Z <= StandIn.Ground(target.Y);
            return new RaycastResult { DidHit = hit, MaterialHash = hit ? MaterialHash.Tarmac : MaterialHash.None };
        }

        private static T[] All<T>(Func<T, bool> match) where T : Entity
        {
            lock (StandIn.Sync)
                return StandIn.Entities.OfType<T>().Where(match).ToArray();
        }
    }

    /// <summary>The gameplay camera: 3 m behind and 1 m above the player's character.</summary>
    public static class GameplayCamera
    {
        public static Vector3 Position => Game.Player.Character.Position - Game.Player.Character.ForwardVector * 3 + new Vector3(0, 0, 1);
        /// <summary>
        /// This is a plain stored value in this stub. Setting it does not turn the camera, and
        /// Position ignores it.
        /// </summary>
        public static float RelativeHeading { get; set; }
    }
}
