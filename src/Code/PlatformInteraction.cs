/*
 * Builds platform segments with two clicks. The first click fixes a start, which is either an
 * existing platform or a point on a surface; the second queues a PlacePlatformSegmentData from
 * that start to the end under the cursor. Right click deletes a platform or cancels the start.
 * Every ModeUpdate gets the start and end from calculateFinalPositions and works out three
 * blocking conditions: a segment over maxSegmentLength, an ungrounded start platform with an
 * ungrounded non-platform end, or aiming at the start platform itself. It passes these to
 * updateHolograms and updateToolLabels before reading input. startPosition is the only state kept
 * between frames, and it is reset to INVALID after a placement, a cancel or deactivation.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class PlatformInteraction : InteractionMode
{
    private const float maxInteractionRange = 30f;
    private const float minInteractionRange = 3f;
    private const float interactionRangeStep = 1f;
    private const float maxSegmentLength = 15f;

    /// <summary>
    /// With no start chosen, the reach is fixed at maxSegmentLength (15); after a start is set, it
    /// is the scroll-adjustable value kept in [3, 30].
    /// </summary>
    private float currentInteractionRange
    {
        get
        {
            if (startPosition.isInvalid())
            {
                return maxSegmentLength;
            }
            return _currentInteractionRange;
        }
    }

    /// <summary>
    /// Starts at 30 and keeps its value across segments; only the scroll handling in ModeUpdate
    /// changes it.
    /// </summary>
    private float _currentInteractionRange = maxInteractionRange;
    PlatformPointNetworkIdentifier startPosition = PlatformPointNetworkIdentifier.INVALID;

    PlatformHologram platformHologramStart;
    PlatformHologram platformHologramEnd;

    public override void SetupMode(VisualElement root)
    {
        base.SetupMode(root);

        PlatformHologram toInstantiate = Resources.Load<PlatformHologram>("PlatformHologram");
        SUtil.ReleaseAssert(toInstantiate != null, "");
        platformHologramStart = Instantiate(toInstantiate);
        platformHologramEnd = Instantiate(toInstantiate);
        platformHologramStart.landing.SetActive(false);
        platformHologramStart.strip.SetActive(false);
        platformHologramEnd.landing.SetActive(false);
        platformHologramEnd.strip.SetActive(false);
    }
    public override ResearchId requiredResearch => ResearchId.Platforms;
    public override string GetUIID() => "platform-mode";
    public override string GetEnglishName() => "Platform manipulation mode";

    public override void DeactivateMode()
    {
        base.DeactivateMode();
        startPosition = PlatformPointNetworkIdentifier.INVALID;
        platformHologramStart.landing.SetActive(false);
        platformHologramStart.strip.SetActive(false);
        platformHologramEnd.landing.SetActive(false);
        platformHologramEnd.strip.SetActive(false);
    }

    public override unsafe bool ModeUpdate()
    {
        var targetPlatformBehaviour = getPlatformUnderCursor();
        Prop* targetPlatform = targetPlatformBehaviour == null ? null : targetPlatformBehaviour.propHandle.p;
        var attachSurfaceAtCursor = Utils.GetAttachSurfaceAtCursor(currentInteractionRange);
        var finalPositions = calculateFinalPositions(targetPlatformBehaviour, attachSurfaceAtCursor);
        // Null when the start is a plain position or when its platform no longer resolves in the
        // world.
        Prop* startPlatform = startPosition.isPlatform ? startPosition.u.platform.tryGet(SystemHolder.instance.world) : null;
        bool targetIsStart = targetPlatform != null && targetPlatform == startPlatform;
        // Only checked once a start is set and the end is valid; for example, a start at the
        // origin and an end at (0,0,16) give 16 > 15, so the segment is blocked.
        bool segmentTooLong = !startPosition.isInvalid() && finalPositions.end != Utils.INVALID_VECTOR3 &&
            Vector3.Distance(finalPositions.start, finalPositions.end) > maxSegmentLength;
        bool tryingToPlaceSecondFloatingPlatform = startPlatform != null && !startPlatform->grounded &&
            !finalPositions.endIdentifier.isPlatform && !finalPositions.endIdentifier.grounded;
        // Any of the three conditions turns both holograms to their error look.
        updateHolograms(targetPlatformBehaviour, finalPositions.start, finalPositions.end, segmentTooLong || tryingToPlaceSecondFloatingPlatform || targetIsStart);
        updateToolLabels(targetPlatform, targetIsStart, attachSurfaceAtCursor, segmentTooLong, tryingToPlaceSecondFloatingPlatform);

        if (startPosition.isInvalid())
        {
            // With no start set, a right click on a platform queues its removal instead of
            // cancelling anything.
            if (InputFixed.GetMouseButtonDown(1) && targetPlatform != null)
            {
                SystemHolder.instance.inputActionManager.add(new RemovePropData() { prop = new PropNetworkIdentifier(targetPlatform) });
                return true;
            }
            if (InputFixed.GetMouseButtonDown(0) && (targetPlatform != null || attachSurfaceAtCursor.valid))
            {
                // A click on a platform anchors the start to that platform; otherwise the start is
                // the offset surface point, built with the same bool-true form that
                // calculateFinalPositions uses for surface points.
                startPosition = targetPlatform != null ?
                    new PlatformPointNetworkIdentifier(targetPlatform) : new PlatformPointNetworkIdentifier(finalPositions.start, true);
                return true;
            }
            return false;
        }

        // Scrolling changes reach only once a start is set; each notch moves it 1 unit, clamped,
        // so 30 plus a notch stays at 30.
        _currentInteractionRange = Mathf.Clamp(_currentInteractionRange + Input.mouseScrollDelta.y * interactionRangeStep, minInteractionRange, maxInteractionRange);
        if (InputFixed.GetMouseButtonDown(1))
        {
            startPosition = PlatformPointNetworkIdentifier.INVALID;
            return true;
        }
        // Placement needs a valid end and none of the three blocking conditions.
        if (InputFixed.GetMouseButtonDown(0) && finalPositions.end != Utils.INVALID_VECTOR3 &&
            !segmentTooLong && !tryingToPlaceSecondFloatingPlatform && !targetIsStart)
        {
            SystemHolder.instance.inputActionManager.add(new PlacePlatformSegmentData()
            {
                from = startPosition,
                to = finalPositions.endIdentifier
            });
            // The start is cleared after each segment, so the next segment needs its own first
            // click.
            startPosition = PlatformPointNetworkIdentifier.INVALID;
            return true;
        }
        return false;
    }

    unsafe void updateToolLabels(
        Prop* targetPlatform,
        bool targetPlatformIsInvalidConnectionTarget,
        Utils.PlacementInfo attachSurfaceAtCursor,
        bool segmentTooLong,
        bool tryingToPlaceSecondFloatingPlatform)
    {
        // The prompts follow the same branches as the input handling in ModeUpdate, so each label
        // names what a click would do in that state.
        if (startPosition.isInvalid())
        {
            if (targetPlatform != null)
            {
                if (targetPlatformIsInvalidConnectionTarget)
                {
                    gameHud.ChangeLeftClickPrompt("", true);
                }
                else
                {
                    gameHud.ChangeLeftClickPrompt("LMB: extend platform", true);
                }
                gameHud.ChangeRightClickPrompt("RMB: delete platform", true);
            }
            else
            {
                if (attachSurfaceAtCursor.valid)
                {
                    gameHud.ChangeLeftClickPrompt("LMB: start platform", true);
                }
                else
                {
                    gameHud.ChangeLeftClickPrompt("", true);
                }
                gameHud.ChangeRightClickPrompt("", true);
            }
        }
        else
        {
            if (segmentTooLong)
            {
                gameHud.ChangeLeftClickPrompt("Segment too long", true);
            }
            else if (tryingToPlaceSecondFloatingPlatform)
            {
                gameHud.ChangeLeftClickPrompt("Next segment must be grounded", true);
            }
            else if (targetPlatform != null)
            {
                if (targetPlatformIsInvalidConnectionTarget)
                {
                    gameHud.ChangeLeftClickPrompt("", true);
                }
                else
                {
                    gameHud.ChangeLeftClickPrompt("LMB: connect platform", true);
                }
            }
            else if (attachSurfaceAtCursor.valid)
            {
                gameHud.ChangeLeftClickPrompt("LMB: place platform", true);
            }
            else
            {
                gameHud.ChangeLeftClickPrompt("", true);
            }
            gameHud.ChangeRightClickPrompt("RMB: cancel platform", true);
        }
    }

    void updateHolograms(
        PlatformBehaviour targetPlatformBehaviour,
        Vector3 finalStart,
        Vector3 finalEnd,
        bool placementError)
    {
        // Each hologram moves only when its point is valid; a stale position remains, but the
        // visibility settings below hide it.
        if (finalStart != Utils.INVALID_VECTOR3)
        {
            platformHologramStart.transform.position = finalStart;
        }
        if (finalEnd != Utils.INVALID_VECTOR3)
        {
            platformHologramEnd.transform.position = finalEnd;
            // The strip sits at the end point, faces the start, and is stretched along Z to the
            // gap length, so ends 10 units apart give a Z scale of 10.
            platformHologramEnd.strip.transform.position = finalEnd;
            platformHologramEnd.strip.transform.LookAt(finalStart);
            platformHologramEnd.strip.transform.localScale = new Vector3(1, 1, Vector3.Distance(finalStart, finalEnd));
        }
        // The start landing appears only when the start is not a platform, which includes the
        // preview before any click; the end landing appears only when the cursor is not on a
        // platform.
        platformHologramStart.landing.SetActive(finalStart != Utils.INVALID_VECTOR3 && !startPosition.isPlatform);
        platformHologramEnd.landing.SetActive(finalEnd != Utils.INVALID_VECTOR3 && targetPlatformBehaviour == null);
        platformHologramEnd.strip.SetActive(finalEnd != Utils.INVALID_VECTOR3);
        platformHologramStart.setError(placementError);
        platformHologramEnd.setError(placementError);
    }

    /// <summary>
    /// Fills in start and end in order of preference: no start gives only a start preview over bare
    /// surface; with a start, the end is a platform under the cursor that is within range, else an
    /// offset surface point, else a point ahead of the interactor at the current reach.
    /// </summary>
    private unsafe FinalPositions calculateFinalPositions(
        PlatformBehaviour targetPlatformBehaviour,
        Utils.PlacementInfo attachSurfaceAtCursor)
    {
        World world = SystemHolder.instance.world;
        FinalPositions toReturn = new FinalPositions()
        {
            start = Utils.INVALID_VECTOR3,
            end = Utils.INVALID_VECTOR3,
            endIdentifier = PlatformPointNetworkIdentifier.INVALID
        };

        if (startPosition.isInvalid())
        {
            // Aiming at a platform before any start is chosen shows no start landing, because
            // clicking there anchors to the platform.
            if (attachSurfaceAtCursor.valid && targetPlatformBehaviour == null) // initial placement, no current start position
            {
                toReturn.start = calculateOffsetPosition(attachSurfaceAtCursor);
            }
        }
        else
        {
            if (startPosition.isPlatform)
            {
                // A platform start follows that platform's current position and becomes invalid if
                // the platform is gone.
                toReturn.start = startPosition.u.platform.tryGet(world) != null ?
                startPosition.u.platform.tryGet(world)->position : Utils.INVALID_VECTOR3;
            }
            else
            {
                toReturn.start = startPosition.u.position;
            }

            if (toReturn.start != Utils.INVALID_VECTOR3)
            {
                // A target platform becomes the end only if its squared distance is within 15*15 =
                // 225, which avoids a square root.
                if (targetPlatformBehaviour != null && targetPlatformBehaviour.propHandle.p != null)
                {
                    toReturn.endIdentifier = new PlatformPointNetworkIdentifier(targetPlatformBehaviour.propHandle.p);
                    Vector3 endPos = toReturn.endIdentifier.getPosition(world);
                    if (endPos == Utils.INVALID_VECTOR3 ||
                        (endPos - toReturn.start).sqrMagnitude > maxSegmentLength * maxSegmentLength)
                    {
                        toReturn.endIdentifier = PlatformPointNetworkIdentifier.INVALID;
                    }
                }

                // Falls back to the surface point when no usable platform end was found.
                if (toReturn.endIdentifier.getPosition(world) == Utils.INVALID_VECTOR3 && attachSurfaceAtCursor.valid)
                {
                    toReturn.endIdentifier = new PlatformPointNetworkIdentifier(calculateOffsetPosition(attachSurfaceAtCursor), true);
                }
            }
        }

        // Once a start exists, the end always gets a value; the far point lies
        // currentInteractionRange ahead, for example 30 units, which the length check can then
        // block.
        if (toReturn.start != Utils.INVALID_VECTOR3 && !startPosition.isInvalid()
            && toReturn.endIdentifier.getPosition(world) == Utils.INVALID_VECTOR3)
        {
            //otherwise, first target infinity
            toReturn.endIdentifier = new PlatformPointNetworkIdentifier(interactorTransform.position + interactorTransform.forward * currentInteractionRange, false);
        }

        // Before any start is chosen, endIdentifier stays INVALID, and end is whatever getPosition
        // returns for it.
        toReturn.end = toReturn.endIdentifier.getPosition(world);

        return toReturn;
    }

    private struct FinalPositions
    {
        public Vector3 start;
        public Vector3 end;
        public PlatformPointNetworkIdentifier endIdentifier;
    }

    /// <summary>
    /// The lift above the surface shrinks as the normal turns vertical: 1 unit off a wall (normal.y
    /// 0), 0.1 off a floor or ceiling (|y| 1), and 0.55 at |y| 0.5.
    /// </summary>
    private static Vector3 calculateOffsetPosition(Utils.PlacementInfo attachSurface)
    {
        float yCleannessFactor = Mathf.Abs(attachSurface.normal.y);
        float offsetForHeight = Mathf.Lerp(1f, 0.1f, yCleannessFactor);
        return attachSurface.position + attachSurface.normal * offsetForHeight;
    }

    PlatformBehaviour getPlatformUnderCursor()
    {
        var player = SystemHolder.instance.playerObject;
        if (player.raycastHitsCount == 0)
        {
            return null;
        }
        var hit = player.raycastHits[0];

        // A hit at exactly the current reach is still accepted; the reach itself depends on
        // whether a start is set.
        if (hit.distance > currentInteractionRange)
        {
            return null;
        }

        return Utils.getPropBehaviour<PlatformBehaviour>(hit.transform);
    }
}
