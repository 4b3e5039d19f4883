/*
 * Forwards interaction calls from one GameObject to the components of another, and marks grab
 * zones that let the super tool move a prop. The two passthrough classes look up their interface
 * on target at every call, so target must carry the matching component. SuperGrabZone gets its
 * prop handle from the nearest PropBehaviour at or above it in the hierarchy and always reports
 * super access, overriding the interface default of false.
 */
using UnityEngine;


public class IDisintegratePassthrough : MonoBehaviour, IDisintegrate
{
    public GameObject target;
    private void Awake()
    {
        
    }

    public void Disintegrate(InteractionMode interactionMode)
    {
        // The component is looked up again on every call instead of being cached, so swapping
        // target at runtime takes effect at once.
        target.GetComponent<IDisintegrate>().Disintegrate(interactionMode);
    }

    public bool CanBeDisintegrated(InteractionMode interactionMode)
    {
        return target.GetComponent<IDisintegrate>().CanBeDisintegrated(interactionMode);
    }

    public InventoryItemPrototypeId GetCost(InteractionMode interactionMode)
    {
        return target.GetComponent<IDisintegrate>().GetCost(interactionMode);
    }

    public GameObject GetGameObject()
    {
        // Returns the target's object, not this passthrough's, so callers act on the real owner.
        return target.GetComponent<IDisintegrate>().GetGameObject();
    }
}


/// <summary>
/// Redirect OTHER's interaction to its own perceived self.
/// </summary>
public class IInteractablePassthrough : MonoBehaviour, IInteractable
{
    public GameObject target;

    private void Awake()
    {
        
    }
    public void GetPrimaryVerb(out string text, out bool actionEnabled)
    {
        // Both out values come straight from the target's implementation.
        target.GetComponent<IInteractable>().GetPrimaryVerb(out text, out actionEnabled);
    }

    public void Interact(InteractionMode interactionMode)
    {
        target.GetComponent<IInteractable>().Interact(interactionMode);
    }

    public bool IsInteractable(InteractionMode interactionMode)
    {
        return target.GetComponent<IInteractable>().IsInteractable(interactionMode);
    }

    public GameObject GetGameObject()
    {
        return target.GetComponent<IInteractable>().GetGameObject();
    }
}



public class SuperGrabZone : MonoBehaviour, IAmMovable
{
    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public PropHandle GetHandle()
    {
        // Walks up from this object to the first PropBehaviour, this object included.
        return GetComponentInParent<PropBehaviour>().propHandle;
    }

    public bool isSuperAccessable()
    {
        return true;
    }
}

public interface IAmMovable
{

    /// <summary>
    /// Implementers that don't override this default report no super access, so move mode's
    /// ObjectOfInterestUnderCursor ignores them.
    /// </summary>
    bool isSuperAccessable()
    {
        return false;
    }

    PropHandle GetHandle();
}
