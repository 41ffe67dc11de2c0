// Stand-in, not the real library or game code: a plain, minimal replacement for the physics types
// the mod uses (BepuPhysics / BepuUtilities forms, and KSA's ConstraintSim, VehicleState and
// PartContactLoad), written from the mod's call sites only so the mod can be built and run against
// a test host. Only the compound ray test does real work; everything else just stores what the
// host puts in.
using System.Numerics;
using System.Runtime.CompilerServices;
using Brutal.Numerics;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;
using BepuPhysics.Trees;
using BepuUtilities;
using BepuUtilities.Memory;

namespace BepuUtilities
{
    /// <summary>Axis-aligned box in the physics frame.</summary>
    public struct BoundingBox
    {
        public Vector3 Min;
        public Vector3 Max;

        public BoundingBox(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }
    }
}

namespace BepuUtilities.Memory
{
    /// <summary>Stand-in memory pool; holds nothing, exists so callers can pass one.</summary>
    public class BufferPool
    {
        public int MinimumBlockAllocationSize { get; }
        public int ExpectedPooledResourceCount { get; }

        public BufferPool(int minimumBlockAllocationSize = 131072, int expectedPooledResourceCount = 16)
        {
            MinimumBlockAllocationSize = minimumBlockAllocationSize;
            ExpectedPooledResourceCount = expectedPooledResourceCount;
        }
    }
}

namespace BepuPhysics.Trees
{
    /// <summary>A ray: hit points are Origin + t * Direction.</summary>
    public struct RayData
    {
        public Vector3 Origin;
        public Vector3 Direction;
    }
}

namespace BepuPhysics
{
    public struct BodyHandle : IEquatable<BodyHandle>
    {
        public int Value;

        public BodyHandle(int value) => Value = value;

        public bool Equals(BodyHandle other) => Value == other.Value;
        public override bool Equals(object? obj) => obj is BodyHandle other && Equals(other);
        public override int GetHashCode() => Value;
        public static bool operator ==(BodyHandle a, BodyHandle b) => a.Value == b.Value;
        public static bool operator !=(BodyHandle a, BodyHandle b) => a.Value != b.Value;
        public override string ToString() => $"BodyHandle({Value})";
    }

    public struct StaticHandle : IEquatable<StaticHandle>
    {
        public int Value;

        public StaticHandle(int value) => Value = value;

        public bool Equals(StaticHandle other) => Value == other.Value;
        public override bool Equals(object? obj) => obj is StaticHandle other && Equals(other);
        public override int GetHashCode() => Value;
        public static bool operator ==(StaticHandle a, StaticHandle b) => a.Value == b.Value;
        public static bool operator !=(StaticHandle a, StaticHandle b) => a.Value != b.Value;
        public override string ToString() => $"StaticHandle({Value})";
    }

    /// <summary>Position and orientation in the physics frame.</summary>
    public struct RigidPose
    {
        public Vector3 Position;
        public Quaternion Orientation;

        public RigidPose(Vector3 position, Quaternion orientation)
        {
            Position = position;
            Orientation = orientation;
        }

        public RigidPose(Vector3 position) : this(position, Quaternion.Identity) { }

        public static RigidPose Identity => new(Vector3.Zero, Quaternion.Identity);
    }

    /// <summary>What Bodies[handle] gives: the body's pose, its world bounding box, and whether it is awake.</summary>
    public struct BodyReference
    {
        public BodyHandle Handle;
        public RigidPose Pose;
        public BoundingBox BoundingBox;
        public bool Awake;
    }

    /// <summary>What Statics[handle] gives: the static's pose.</summary>
    public struct StaticReference
    {
        public StaticHandle Handle;
        public RigidPose Pose;
    }

    /// <summary>Items stored in the order they are added; a handle's value is its index, and the
    /// indexer gives a ref, so writes through it change the item.</summary>
    public abstract class Store<T>
    {
        protected readonly List<T> Items = [];
        public int Count => Items.Count;
        protected ref T At(int index) => ref System.Runtime.InteropServices.CollectionsMarshal.AsSpan(Items)[index];
    }

    public sealed class Bodies : Store<BodyReference>
    {
        public ref BodyReference this[BodyHandle handle] => ref At(handle.Value);
        public bool Exists(BodyHandle handle) => (uint)handle.Value < (uint)Count;

        internal BodyHandle Add(RigidPose pose, Vector3 min, Vector3 max)
        {
            var handle = new BodyHandle(Count);
            Items.Add(new BodyReference { Handle = handle, Pose = pose, BoundingBox = new BoundingBox(min, max), Awake = true });
            return handle;
        }
    }

    public sealed class Statics : Store<StaticReference>
    {
        public ref StaticReference this[StaticHandle handle] => ref At(handle.Value);
        public bool Exists(StaticHandle handle) => (uint)handle.Value < (uint)Count;

        internal StaticHandle Add(RigidPose pose)
        {
            var handle = new StaticHandle(Count);
            Items.Add(new StaticReference { Handle = handle, Pose = pose });
            return handle;
        }
    }

    /// <summary>Holds bodies and statics; no dynamics are simulated.</summary>
    public class Simulation
    {
        public Bodies Bodies { get; } = new();
        public Statics Statics { get; } = new();

        /// <summary>Adds an awake body at <paramref name="pose"/> with the world bounding box (min, max).</summary>
        public BodyHandle AddBody(RigidPose pose, Vector3 min, Vector3 max) => Bodies.Add(pose, min, max);

        /// <summary>Adds a static at <paramref name="pose"/>.</summary>
        public StaticHandle AddStatic(RigidPose pose) => Statics.Add(pose);
    }
}

namespace BepuPhysics.Collidables
{
    public enum CollidableMobility
    {
        Dynamic = 0,
        Kinematic = 1,
        Static = 2,
    }

    /// <summary>
    /// One side of a collidable pair. Like a packed reference, BodyHandle and StaticHandle both read
    /// the same stored handle value, whatever the mobility: check Mobility first.
    /// </summary>
    public struct CollidableReference
    {
        private readonly int _handle;

        public CollidableMobility Mobility { get; }
        public BodyHandle BodyHandle => new(_handle);
        public StaticHandle StaticHandle => new(_handle);

        /// <summary>A body; mobility must be Dynamic or Kinematic.</summary>
        public CollidableReference(CollidableMobility mobility, BodyHandle handle)
        {
            if (mobility == CollidableMobility.Static)
                throw new ArgumentException("a body reference cannot be static", nameof(mobility));
            Mobility = mobility;
            _handle = handle.Value;
        }

        /// <summary>A static.</summary>
        public CollidableReference(StaticHandle handle)
        {
            Mobility = CollidableMobility.Static;
            _handle = handle.Value;
        }

        public override string ToString() => $"{Mobility} {_handle}";
    }

    /// <summary>Receives the hits of a shape ray test.</summary>
    public interface IShapeRayHitHandler
    {
        bool AllowTest(int childIndex);
        void OnRayHit(in RayData ray, ref float maximumT, float t, Vector3 normal, int childIndex);
    }

    /// <summary>
    /// One oriented box of a compound, in the compound's local frame. Size is the full edge
    /// lengths along the box's own axes.
    /// </summary>
    public record struct CompoundBox(Vector3 Center, Quaternion Orientation, Vector3 Size);

    /// <summary>A compound of oriented boxes.</summary>
    public struct BigCompound
    {
        public List<CompoundBox> Children;

        public BigCompound(List<CompoundBox> children)
        {
            Children = children ?? throw new ArgumentNullException(nameof(children));
        }

        public int ChildCount => Children?.Count ?? 0;

        /// <summary>
        /// Tests the ray against every child box placed by <paramref name="pose"/>. For each child with
        /// handler.AllowTest(i), a hit at t (hit point = Origin + t * Direction, so t is in units
        /// of the direction's length) with 0 ≤ t ≤ maximumT is reported through OnRayHit, with the
        /// unit outward normal of the face entered. A ray starting inside a box hits it at t = 0,
        /// with the normal opposite the ray. The handler may lower maximumT; later children are
        /// tested against the lowered value. The shapes and pool are not used.
        /// </summary>
        public void RayTest<T>(ref RigidPose pose, ref RayData ray, ref float maximumT, Shapes shapes, BufferPool pool, ref T handler)
            where T : struct, IShapeRayHitHandler
        {
            if (Children is null) return;
            for (var i = 0; i < Children.Count; i++)
            {
                if (!handler.AllowTest(i)) continue;
                var child = Children[i];
                // The child's pose in the world: its rotation follows the compound's.
                var orientation = Quaternion.Normalize(Quaternion.Concatenate(child.Orientation, pose.Orientation));
                var center = pose.Position + Vector3.Transform(child.Center, pose.Orientation);
                if (!RayBox(ray.Origin, ray.Direction, center, orientation, child.Size * 0.5f, out var t, out var normal))
                    continue;
                if (t > maximumT) continue;
                handler.OnRayHit(in ray, ref maximumT, t, normal, i);
            }
        }

        /// <summary>Slab test of a ray against an oriented box; t ≥ 0 on a hit.</summary>
        private static bool RayBox(Vector3 origin, Vector3 direction, Vector3 center, Quaternion orientation,
                                   Vector3 halfSize, out float t, out Vector3 normal)
        {
            t = 0;
            normal = default;
            // Into the box's frame; the rotation keeps lengths, so t is the same in both frames.
            var inverse = Quaternion.Conjugate(orientation);
            var o = Vector3.Transform(origin - center, inverse);
            var d = Vector3.Transform(direction, inverse);

            var tEnter = float.NegativeInfinity;
            var tExit = float.PositiveInfinity;
            var enterAxis = -1;
            var enterSign = 0f;
            for (var axis = 0; axis < 3; axis++)
            {
                var oa = Component(o, axis);
                var da = Component(d, axis);
                var h = Component(halfSize, axis);
                if (MathF.Abs(da) < 1e-12f)
                {
                    // Parallel to this slab: it misses unless it already lies between the faces.
                    if (oa < -h || oa > h) return false;
                    continue;
                }
                var inv = 1f / da;
                var t0 = (-h - oa) * inv;
                var t1 = (h - oa) * inv;
                // Entering through the -h face when moving +, through the +h face when moving -.
                var sign = da > 0 ? -1f : 1f;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > tEnter)
                {
                    tEnter = t0;
                    enterAxis = axis;
                    enterSign = sign;
                }
                if (t1 < tExit) tExit = t1;
                if (tEnter > tExit) return false;
            }
            if (tExit < 0) return false;

            if (tEnter >= 0 && enterAxis >= 0)
            {
                t = tEnter;
                var local = enterAxis switch
                {
                    0 => new Vector3(enterSign, 0, 0),
                    1 => new Vector3(0, enterSign, 0),
                    _ => new Vector3(0, 0, enterSign),
                };
                normal = Vector3.Transform(local, orientation);
            }
            else
            {
                // The origin is inside the box.
                t = 0;
                var len = direction.Length();
                normal = len > 0 ? -direction / len : Vector3.Zero;
            }
            return true;
        }

        private static float Component(Vector3 v, int axis) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };
    }

    /// <summary>Shape store; indices are handed out by Add in order.</summary>
    public class Shapes
    {
        private readonly List<object> _shapes = new();

        public int Count => _shapes.Count;

        public int Add(BigCompound compound)
        {
            _shapes.Add(compound);
            return _shapes.Count - 1;
        }

        /// <summary>Ref to the stored shape; T must be the type it was added as.</summary>
        public ref T GetShape<T>(int index) where T : struct
        {
            if ((uint)index >= (uint)_shapes.Count)
                throw new ArgumentOutOfRangeException(nameof(index), $"no shape at {index}");
            if (_shapes[index] is not T)
                throw new InvalidCastException($"shape {index} is a {_shapes[index].GetType().Name}, not a {typeof(T).Name}");
            return ref Unsafe.Unbox<T>(_shapes[index]);
        }
    }
}

namespace BepuPhysics.CollisionDetection
{
    /// <summary>The two collidables of a contact.</summary>
    public struct CollidablePair
    {
        public CollidableReference A;
        public CollidableReference B;

        public CollidablePair(CollidableReference a, CollidableReference b)
        {
            A = a;
            B = b;
        }
    }
}

namespace KSA
{
    /// <summary>One physics world: its simulation and the vehicles whose bodies are in it.</summary>
    public class ConstraintSim
    {
        /// <summary>Shapes of the static objects' colliders (StaticObject.CollisionShape.Index).</summary>
        public static Shapes ReadOnlyShapes = new();

        public Dictionary<BodyHandle, VehicleState> HandleToState = new();
        public Simulation Simulation = new();
    }

    /// <summary>A vehicle's state inside a ConstraintSim.</summary>
    public class VehicleState
    {
        public struct OriginData
        {
            /// <summary>CCF position that this vehicle's physics positions are relative to.</summary>
            public double3 PositionBub;
        }

        public struct KinematicData
        {
            /// <summary>Vehicle position in the physics frame (relative to Origin.PositionBub).</summary>
            public double3 PositionPhys;
            /// <summary>Vehicle axes to physics frame.</summary>
            public doubleQuat Body2Phys;
        }

        public struct BepuHandleSet
        {
            public StaticHandle? StaticObjectCollider;
            public StaticHandle? Terrain;
        }

        public Vehicle ReadOnlyVehicle;
        public OriginData Origin;
        public KinematicData Kinematic;
        public BepuHandleSet BepuHandles;

        public VehicleState(Vehicle vehicle)
        {
            ReadOnlyVehicle = vehicle;
            Kinematic.Body2Phys = doubleQuat.Identity;
        }
    }

    /// <summary>Contact reporting of a physics pass: BeginPass once, then one Report per contact.</summary>
    public class PartContactLoad
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginPass(ConstraintSim sim)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Report(CollidablePair pair, BodyHandle body, float summedDepth, Vector3 normalPhys, Vector3 pointBody)
        {
        }
    }
}
