/*
 * Props are zero-filled native allocations that the World owns. add creates a prop and its view;
 * remove disconnects, deletes and frees it. Code refers to props through raw pointer handles,
 * which are no longer valid after remove. Network identifiers refer to props by id and are
 * resolved by a linear search, so they give null once the prop is gone. A connection is a pair of
 * ConnectionPoints whose connectedTo fields point at each other. InputActionManager applies each
 * InputAction to the world as soon as it is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

public enum ResearchId { Base, MachineMoving, Itemization, Platforms }

public enum PropPrototypeId { BioVat, Reducer, Loom, NanitePress, Cauldron, VendingMachine, PlaceableLamp, Pipe, IntermediatePipeSphere, Platform, PlatformSegment }

public enum InventoryItemPrototypeId { None }

public class ResearchData
{
    /// <summary>
    /// Base is unlocked from the start; the Host adds every other id.
    /// </summary>
    public HashSet<ResearchId> unlocked = new HashSet<ResearchId> { ResearchId.Base };

    public bool getUnlocked(ResearchId id) => unlocked.Contains(id);
}

public class WorldData
{
    public ResearchData researchData = new ResearchData();
}

public struct Vec3f
{
    public float x, y, z;

    public static implicit operator Vector3(Vec3f v) => new Vector3(v.x, v.y, v.z);
    public static implicit operator Vec3f(Vector3 v) => new Vec3f { x = v.x, y = v.y, z = v.z };
}

public unsafe struct PropHandle
{
    public Prop* p;
}

public unsafe struct NodeHandle
{
    public Node* p;
}

public unsafe struct ConnectionPointHandle
{
    public ConnectionPoint* p;
    /// <summary>
    /// The default handle is the null pointer, and == compares addresses only.
    /// </summary>
    public static readonly ConnectionPointHandle Null = default;

    public static bool operator ==(ConnectionPointHandle a, ConnectionPointHandle b) => a.p == b.p;
    public static bool operator !=(ConnectionPointHandle a, ConnectionPointHandle b) => a.p != b.p;
}

public unsafe struct ConnectionPoint
{
    public ConnectionPointHandle connectedTo;
    public Prop* prop;
    public int index;

    /// <summary>
    /// The body is looked up by this point's address, so this must be called through a pointer into
    /// the prop's native memory. A point with no registered body, such as a pipe's own point, gives
    /// null.
    /// </summary>
    public ConnectionPointBody body()
    {
        fixed (ConnectionPoint* self = &this)
        {
            return SystemHolder.instance.world.bodies.GetValueOrDefault((IntPtr)self);
        }
    }
}

public unsafe struct Node
{
    public ConnectionPoint point0, point1;

    /// <summary>
    /// Only i = 0 or 1 lies inside the Node, as point0 and point1.
    /// </summary>
    public ConnectionPointHandle getConnectionPoint(int i)
    {
        fixed (ConnectionPoint* first = &point0)
        {
            return new ConnectionPointHandle { p = first + i };
        }
    }
}

public unsafe struct Prop
{
    public long id;
    public PropPrototypeId prototypeId;
    public Vec3f position, rotation;
    public int nodeCount;
    public Node node;
    public bool grounded;
    public long segmentFrom, segmentTo;

    /// <summary>
    /// A Prop holds a single inline Node, so only i = 0 lies inside it.
    /// </summary>
    public NodeHandle getNode(int i)
    {
        fixed (Node* first = &node)
        {
            return new NodeHandle { p = first + i };
        }
    }
}

public unsafe class World
{
    public WorldData data = new WorldData();
    public List<PropHandle> props = new List<PropHandle>();
    public Dictionary<IntPtr, ConnectionPointBody> bodies = new Dictionary<IntPtr, ConnectionPointBody>();
    Dictionary<long, GameObject> views = new Dictionary<long, GameObject>();
    long lastId;

    public Prop* get(PropHandle handle) => handle.p;
    public Node* get(NodeHandle handle) => handle.p;
    public ConnectionPoint* get(ConnectionPointHandle handle) => handle.p;

    /// <summary>
    /// If no prop has the id, FirstOrDefault yields a default handle, and its pointer is null.
    /// </summary>
    public Prop* find(long id) => props.FirstOrDefault(handle => handle.p->id == id).p;

    public Prop* add(PropPrototypeId prototypeId, Vector3 position, Vector3 rotation)
    {
        // Zeroing means connections start as Null, grounded starts false and segment ids start at
        // 0.
        Prop* prop = (Prop*)NativeMemory.AllocZeroed((nuint)sizeof(Prop));
        // Ids start at 1 and are not reused within one World.
        prop->id = ++lastId;
        prop->prototypeId = prototypeId;
        prop->position = position;
        prop->rotation = rotation;
        // BioVat through Cauldron, Pipe and IntermediatePipeSphere get one node, which is two
        // points. VendingMachine, PlaceableLamp, Platform and PlatformSegment get none.
        prop->nodeCount = prototypeId <= PropPrototypeId.Cauldron || prototypeId == PropPrototypeId.Pipe || prototypeId == PropPrototypeId.IntermediatePipeSphere ? 1 : 0;
        // Back-pointers are set on both inline points even when nodeCount is 0.
        for (int i = 0; i < 2; i++)
        {
            ConnectionPoint* point = get(prop->node.getConnectionPoint(i));
            point->prop = prop;
            point->index = i;
        }
        props.Add(new PropHandle { p = prop });
        // The view is built after the prop is listed, and build registers the point bodies.
        views[prop->id] = PropBehaviour.build(this, prop);
        return prop;
    }

    public void remove(Prop* prop)
    {
        // Unlinking each partner first leaves no point pointing into the memory freed below.
        for (int i = 0; i < prop->nodeCount * 2; i++)
        {
            ConnectionPoint* point = get(prop->node.getConnectionPoint(i));
            if (point->connectedTo != ConnectionPointHandle.Null)
            {
                get(point->connectedTo)->connectedTo = ConnectionPointHandle.Null;
            }
            bodies.Remove((IntPtr)point);
        }
        // Segments that end at this prop go with it. The list is copied because the recursive
        // remove changes props. Segments have no node and no segment refers to one, so the
        // recursion goes one level deep.
        foreach (var handle in props.ToList())
        {
            if (handle.p->prototypeId == PropPrototypeId.PlatformSegment && (handle.p->segmentFrom == prop->id || handle.p->segmentTo == prop->id))
            {
                remove(handle.p);
            }
        }
        UnityEngine.Object.Destroy(views[prop->id]);
        views.Remove(prop->id);
        // Removal matches by value, and PropHandle equality compares the pointer.
        props.Remove(new PropHandle { p = prop });
        NativeMemory.Free(prop);
    }
}

public unsafe struct PropNetworkIdentifier
{
    public long id;
    public PropPrototypeId propPrototypeId;

    public PropNetworkIdentifier(Prop* prop)
    {
        id = prop->id;
        propPrototypeId = prop->prototypeId;
    }

    public Prop* tryGet(World world) => world.find(id);
}

public unsafe struct ConnectionPointNetworkIdentifier
{
    public long propId;
    public int node, point;

    /// <summary>
    /// Node stays 0, the only node a prop has.
    /// </summary>
    public ConnectionPointNetworkIdentifier(ConnectionPoint* connectionPoint)
    {
        propId = connectionPoint->prop->id;
        point = connectionPoint->index;
    }

    public ConnectionPoint* tryGet(World world)
    {
        Prop* prop = world.find(propId);
        return prop == null ? null : world.get(world.get(prop->getNode(node))->getConnectionPoint(point));
    }
}

/// <summary>
/// The platform id and the position share the same bytes. PlatformPointNetworkIdentifier.isPlatform
/// tells which one was written.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct PlatformPoint
{
    [FieldOffset(0)] public PropNetworkIdentifier platform;
    [FieldOffset(0)] public Vec3f position;
}

public unsafe struct PlatformPointNetworkIdentifier
{
    /// <summary>
    /// The default value has valid false, so isInvalid() is true.
    /// </summary>
    public static readonly PlatformPointNetworkIdentifier INVALID = default;
    public PlatformPoint u;
    public bool isPlatform, grounded;
    bool valid;

    public PlatformPointNetworkIdentifier(Prop* platform)
    {
        u.platform = new PropNetworkIdentifier(platform);
        isPlatform = valid = true;
    }

    public PlatformPointNetworkIdentifier(Vec3f position, bool grounded)
    {
        u.position = position;
        this.grounded = grounded;
        valid = true;
    }

    public bool isInvalid() => !valid;

    /// <summary>
    /// An invalid point or a platform that is gone gives Utils.INVALID_VECTOR3. A position point
    /// gives the stored position, and a platform gives its current position.
    /// </summary>
    public Vector3 getPosition(World world)
    {
        if (!isPlatform)
        {
            return valid ? u.position : Utils.INVALID_VECTOR3;
        }
        Prop* platform = u.platform.tryGet(world);
        return platform == null ? Utils.INVALID_VECTOR3 : platform->position;
    }
}

public class InputActionManager
{
    /// <summary>
    /// The action is applied synchronously, so the caller can read any fields it changed right
    /// after this call.
    /// </summary>
    public void add(InputAction action) => action.apply(SystemHolder.instance.world);
}

public abstract class InputAction
{
    public abstract void apply(World world);
}

public class MovePropData : InputAction
{
    public PropNetworkIdentifier prop;
    public Vector3 position, eulerRotation;

    /// <summary>
    /// A prop that is gone is ignored.
    /// </summary>
    public override unsafe void apply(World world)
    {
        Prop* p = prop.tryGet(world);
        if (p != null)
        {
            p->position = position;
            p->rotation = eulerRotation;
        }
    }
}

public class PlacePropUsingItemData : InputAction
{
    public PropPrototypeId propPrototypeId;
    public Vector3 position, eulerRotation;

    public override unsafe void apply(World world) => world.add(propPrototypeId, position, eulerRotation);
}

public class RemovePropData : InputAction
{
    public PropNetworkIdentifier prop;

    public override unsafe void apply(World world)
    {
        Prop* p = prop.tryGet(world);
        if (p != null)
        {
            world.remove(p);
        }
    }
}

// Lays a pipe from a free point to a free point, or to a new IntermediatePipeSphere at position when there is no "to".
public class PlacePipeData : InputAction
{
    public ConnectionPointNetworkIdentifier from;
    public ConnectionPointNetworkIdentifier? to;
    public Vector3 position;

    public override unsafe void apply(World world)
    {
        // Nothing happens if from, or a given to, no longer resolves.
        if (from.tryGet(world) == null || to != null && to.Value.tryGet(world) == null)
        {
            return;
        }
        if (to == null)
        {
            // The new sphere is identified with node 0 and point 0 by default, so the pipe joins
            // its point 0.
            to = new ConnectionPointNetworkIdentifier { propId = world.add(PropPrototypeId.IntermediatePipeSphere, position, Vector3.zero)->id };
        }
        ConnectionPoint*[] ends = { from.tryGet(world), to.Value.tryGet(world) };
        // The pipe is placed midway between the bodies of the two ends, so both ends need a
        // registered body.
        Prop* pipe = world.add(PropPrototypeId.Pipe, (ends[0]->body().transform.position + ends[1]->body().transform.position) / 2, Vector3.zero);
        for (int i = 0; i < 2; i++)
        {
            ConnectionPoint* end = world.get(world.get(pipe->getNode(0))->getConnectionPoint(i));
            end->connectedTo = new ConnectionPointHandle { p = ends[i] };
            ends[i]->connectedTo = new ConnectionPointHandle { p = end };
        }
    }
}

// Lays a segment between two platform points, making a platform for each end that is a position.
public class PlacePlatformSegmentData : InputAction
{
    public PlatformPointNetworkIdentifier from, to;

    public override unsafe void apply(World world)
    {
        // If either end is invalid or its platform is gone, nothing is added.
        if (from.getPosition(world) == Utils.INVALID_VECTOR3 || to.getPosition(world) == Utils.INVALID_VECTOR3)
        {
            return;
        }
        // Each end is either an existing platform or a new platform made at its position. Two
        // position ends make two platforms.
        Prop* a = platform(world, from), b = platform(world, to);
        // For ends at (0,0,0) and (4,0,0) the segment sits at (2,0,0).
        Prop* segment = world.add(PropPrototypeId.PlatformSegment, ((Vector3)a->position + b->position) / 2, Vector3.zero);
        segment->segmentFrom = a->id;
        segment->segmentTo = b->id;
    }

    static unsafe Prop* platform(World world, PlatformPointNetworkIdentifier point)
    {
        if (point.isPlatform)
        {
            return point.u.platform.tryGet(world);
        }
        Prop* platform = world.add(PropPrototypeId.Platform, point.u.position, Vector3.zero);
        platform->grounded = point.grounded;
        return platform;
    }
}
