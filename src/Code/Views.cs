/*
 * PropBehaviour.build makes the scene object for a prop. It picks a behaviour by prototype, adds
 * colliders, and gives machines and spheres one child per connection point. Each point's
 * ConnectionPointBody is registered in world.bodies under the point's address, which is how
 * ConnectionPoint.body() finds it later. Each view copies its prop's position and rotation every
 * frame, so the world data decides where views are. The other types are small components used by
 * interaction code: the pipe redirect, holograms and the pipe being laid.
 */
using System;
using UnityEngine;

// The view of a prop: the world makes it with the prop and removes it with the prop.
public unsafe class PropBehaviour : MonoBehaviour
{
    public PropHandle propHandle;

    /// <summary>
    /// The native prop is the source of truth: moving the transform directly is overwritten on the
    /// next frame.
    /// </summary>
    protected void Update()
    {
        transform.position = propHandle.p->position;
        transform.eulerAngles = propHandle.p->rotation;
    }

    public static GameObject build(World world, Prop* prop)
    {
        var id = prop->prototypeId;
        var view = new GameObject(id.ToString());
        PropBehaviour behaviour = id switch
        {
            PropPrototypeId.Pipe => view.AddComponent<PipeBody>(),
            PropPrototypeId.IntermediatePipeSphere => view.AddComponent<IntermediatePipeSphereBehaviour>(),
            PropPrototypeId.Platform => view.AddComponent<PlatformBehaviour>(),
            _ => view.AddComponent<PropBehaviour>()
        };
        behaviour.propHandle = new PropHandle { p = prop };
        // Running Update once places the view right away, before any frame has run.
        behaviour.Update();
        // Machines are the prototypes declared before Pipe: BioVat through PlaceableLamp.
        bool machine = id < PropPrototypeId.Pipe;
        if (id == PropPrototypeId.Pipe)
        {
            // A pipe's collider sits on a child that redirects to the PipeBody, and its view gets
            // no collider of its own.
            child(view, "collider", 0.3f).AddComponent<PipeBodySelectionRedirect>().redirectTo = (PipeBody)behaviour;
        }
        else if (id != PropPrototypeId.PlatformSegment)
        {
            // Radii: 1 for machines, 0.5 for platforms, 0.4 for the rest; platform segments get no
            // collider.
            view.AddComponent<Collider>().radius = machine ? 1 : id == PropPrototypeId.Platform ? 0.5f : 0.4f;
        }
        if (machine)
        {
            view.AddComponent<SuperGrabZone>();
        }
        // Pipes get no point children, so body() on a pipe's own point is null. Props with
        // nodeCount 0 get none either. For a machine with one node, points 0 and 1 sit at x = -1.5
        // and x = 1.5, 0.5 up.
        for (int i = 0; i < prop->nodeCount * 2 && id != PropPrototypeId.Pipe; i++)
        {
            var point = child(view, "point " + i, machine ? 0.4f : 0);
            point.transform.localPosition = machine ? new Vector3(i * 3 - 1.5f, 0.5f, 0) : Vector3.zero;
            var body = point.AddComponent<ConnectionPointBody>();
            body.handle = prop->node.getConnectionPoint(i);
            // World.remove drops this entry when the prop goes.
            world.bodies[(IntPtr)body.handle.p] = body;
            if (machine)
            {
                point.AddComponent<ConnectionInteractionCollider>();
            }
        }
        return view;
    }

    static GameObject child(GameObject parent, string name, float colliderRadius)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        child.transform.localPosition = Vector3.zero;
        if (colliderRadius > 0)
        {
            child.AddComponent<Collider>().radius = colliderRadius;
        }
        return child;
    }
}

public class PlatformBehaviour : PropBehaviour { }

public class IntermediatePipeSphereBehaviour : PropBehaviour { }

public unsafe class PipeBody : PropBehaviour
{
    public ConnectionPointHandle GetFarthestPointFromLocation(Vector3 location)
    {
        Node* node = SystemHolder.instance.world.get(propHandle.p->getNode(0));
        ConnectionPointHandle a = node->getConnectionPoint(0), b = node->getConnectionPoint(1);
        // The end whose joined point is farther from the location is chosen, and ties give b. A
        // loose end measures 0, so with one loose end the joined end is chosen unless it also lies
        // exactly at the location.
        return Vector3.Distance(end(a, location), location) > Vector3.Distance(end(b, location), location) ? a : b;
    }

    // A loose end counts as at the location.
    static Vector3 end(ConnectionPointHandle point, Vector3 location) => point.p->connectedTo == ConnectionPointHandle.Null ? location : point.p->connectedTo.p->body().transform.position;
}

public class PipeBodySelectionRedirect : MonoBehaviour
{
    public PipeBody redirectTo;
}

public class ConnectionPointBody : MonoBehaviour
{
    public ConnectionPointHandle handle;
}

public class ConnectionInteractionCollider : MonoBehaviour
{
    public ConnectionPointBody GetConnectionPoint() => GetComponent<ConnectionPointBody>();
}

public class BrokenPipeBehaviour : MonoBehaviour { }

// A hologram of a prop (no art: a blank placeholder child named after the prototype).
public class HologramProp : MonoBehaviour
{
    GameObject shown;

    public void SpawnHologram(PropPrototypeId prototype)
    {
        // Only one placeholder exists at a time; spawning again replaces it.
        DestroyHologram();
        shown = new GameObject(prototype.ToString());
        shown.transform.parent = transform;
        shown.transform.localPosition = Vector3.zero;
    }

    public void DestroyHologram()
    {
        if (shown != null)
        {
            Destroy(shown);
        }
        shown = null;
    }
}

// The pipe being laid: its mesh runs from start to toPos while valid.
public class FakePipeBody : MonoBehaviour
{
    public GameObject pipeMesh;
    public Vector3 start, toPos;
    public bool valid;

    public void invalidate() => valid = false;

    /// <summary>
    /// The mesh is centred between the ends, faces toPos and is stretched along z to the length.
    /// For start (0,0,0) and toPos (0,0,4) that gives position (0,0,2) and z scale 4.
    /// </summary>
    public void refreshMesh()
    {
        pipeMesh.SetActive(valid);
        pipeMesh.transform.position = (start + toPos) / 2;
        pipeMesh.transform.LookAt(toPos);
        pipeMesh.transform.localScale = new Vector3(1, 1, Vector3.Distance(start, toPos));
    }
}

public class PlatformHologram : MonoBehaviour
{
    public GameObject landing, strip;
    public bool error;

    public void setError(bool value) => error = value;
}
