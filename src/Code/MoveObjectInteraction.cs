/*
 * Lets the player pick up an existing movable prop and set it down elsewhere, with a hologram
 * showing the new spot until the player confirms. ModeUpdate switches on selectedSomething. While
 * it is false, ModeUpdate looks for an IAmMovable under the cursor, and a left click calls
 * StartMovingPropByHandle. While it is true, the hologram follows the attach surface under the
 * cursor and turns with the scroll wheel, and a left click queues a MovePropData on the input
 * action manager. The hologram child is spawned on selection and destroyed on cancel, placement or
 * DeactivateMode, so hologramInstance must be set before any of these run.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class MoveObjectInteraction : InteractionMode
{
    public float interactionRange = 10f;
    /// <summary>
    /// Yaw in degrees, added to by the scroll wheel and never reset, so the last rotation carries
    /// over to the next prop moved.
    /// </summary>
    public float rotationAmount = 37f;
    /// <summary>
    /// Held as a network identifier rather than a pointer, so ModeUpdate can find out through
    /// tryGet that the prop has left the world while it is held.
    /// </summary>
    private PropNetworkIdentifier currentlyMoving;
    bool selectedSomething;
    const float rotateSpeed = 6f;
    public GameObject hologramInstance;
    public override ResearchId requiredResearch => ResearchId.MachineMoving;
    public override string GetUIID() => "move-mode";
    public override string GetEnglishName() => "Move Machine mode";


    public override void DeactivateMode()
    {
        base.DeactivateMode();
        selectedSomething = false;
        hologramInstance.GetComponentInChildren<HologramProp>().DestroyHologram();
    }

    /// <summary>
    /// Reads only the first raycast hit; returns null when nothing was hit or the hit lies farther
    /// than interactionRange, while a hit at exactly that distance is accepted.
    /// </summary>
    IAmMovable CheckMovableEndUnderCursor()
    {
        var player = SystemHolder.instance.playerObject;
        if (player.raycastHitsCount == 0)
        {
            return null;
        }
        var hit = player.raycastHits[0];

        if (hit.distance > interactionRange)
        {
            return null;
        }

        return Utils.getPropBehaviour<IAmMovable>(hit.transform);
    }

    public unsafe void StartMovingPropByHandle(PropHandle handle)
    {
        // The prototype id of the resolved prop decides which hologram model is spawned.
        currentlyMoving = new PropNetworkIdentifier(SystemHolder.instance.world.get(handle));
        selectedSomething = true;
        hologramInstance.GetComponentInChildren<HologramProp>().SpawnHologram(currentlyMoving.propPrototypeId);
    }

    public override unsafe bool ModeUpdate()
    {
        base.ModeUpdate();
        gameHud.ChangeLeftClickPrompt("", true);
        gameHud.ChangeRightClickPrompt("", true);
        // If the held prop no longer resolves in the world, the selection is dropped and no other
        // input is handled this frame.
        if (selectedSomething == true && currentlyMoving.tryGet(SystemHolder.instance.world) == null)
        {
            selectedSomething = false;
            return false;
        }
        if (selectedSomething == false)
        {
            // With nothing selected after arriving through the super tool, the selector is told to
            // skip to mode 0, but the rest of this update still runs in the same frame.
            if (cameFromSuperTool)
            {
                FindObjectOfType<InteractionModeSelector>().SkipToMode(0);
            }
            IAmMovable moveTarget = CheckMovableEndUnderCursor();
            if (moveTarget != null)
            {
                var world = SystemHolder.instance.world;
                PropHandle handle = moveTarget.GetHandle();
                PropPrototypeId prototypeID = world.get(handle)->prototypeId;
                gameHud.ChangeLeftClickPrompt("Move (" + prototypeID + ")", true);
                if (InputFixed.GetMouseButtonDown(0))
                {
                    StartMovingPropByHandle(handle);
                    // Returns true only on frames where a click changed the selection state; other
                    // paths fall through to false.
                    return true;
                }
            }
        }
        else if (selectedSomething == true)
        {
            gameHud.ChangeRightClickPrompt("Cancel placement", true);
            if (InputFixed.GetMouseButtonDown(1))
            {
                selectedSomething = false;
                hologramInstance.GetComponentInChildren<HologramProp>().DestroyHologram();
                return true;
            }
            // An invalid surface ends the frame before the scroll is read, so scrolling while
            // aiming at nothing does not rotate the prop.
            var attachPoint = Utils.GetAttachSurfaceAtCursor(interactionRange);
            if (!attachPoint.valid)
            {
                gameHud.ChangeLeftClickPrompt("Can't place here", false);
                return false;
            }
            // For example, one scroll notch with delta 1 adds 6 degrees of yaw.
            rotationAmount += Input.mouseScrollDelta.y * rotateSpeed;
            // The 0.01 lift along the normal keeps the hologram just off the surface; the queued
            // move uses the unlifted point.
            hologramInstance.transform.position = attachPoint.position + attachPoint.normal * 0.01f;

            // LookAt points the forward axis along the surface normal, the 90-degree X turn then
            // brings local up onto the normal, and the last Rotate spins the hologram about that
            // up axis by rotationAmount.
            hologramInstance.transform.LookAt(attachPoint.position + attachPoint.normal);
            hologramInstance.transform.Rotate(new Vector3(90, 0, 0));
            hologramInstance.transform.Rotate(new Vector3(0, rotationAmount, 0));

            HologramInInteractionRange();
            gameHud.ChangeLeftClickPrompt("Place", true);
            if (InputFixed.GetMouseButtonDown(0))
            {
                // The rotation sent is read back from the hologram transform, so the placed prop
                // matches the preview the player saw.
                SystemHolder.instance.inputActionManager.add(new MovePropData()
                {
                    prop = currentlyMoving,
                    position = attachPoint.position,
                    eulerRotation = hologramInstance.transform.eulerAngles
                });
                currentlyMoving = default;
                hologramInstance.GetComponentInChildren<HologramProp>().DestroyHologram();
                selectedSomething = false;
            }
        }
        return false;
    }

    /// <summary>
    /// Measures from this component's own transform and requires a distance strictly less than
    /// interactionRange; returns false when no hologram exists.
    /// </summary>
    bool HologramInInteractionRange()
    {
        if (hologramInstance == null)
        {
            return false;
        }
        return Vector3.Distance(transform.position, hologramInstance.transform.position) < interactionRange;
    }

    /// <summary>
    /// Uses the base interactDistance, not interactionRange, and requires the IAmMovable on the hit
    /// collider's own object, not on a parent, to report super access.
    /// </summary>
    public override bool ObjectOfInterestUnderCursor()
    {
        var player = SystemHolder.instance.playerObject;
        return player.raycastHitsCount > 0 &&
    player.raycastHits[0].distance <= interactDistance &&
    player.raycastHits[0].collider.GetComponent<IAmMovable>() != null && player.raycastHits[0].collider.GetComponent<IAmMovable>().isSuperAccessable();
    }
}
