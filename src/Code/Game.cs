/*
 * Keeps a scene-wide holder reachable through a static field, casts a ray from the player camera
 * each frame, and switches between interaction modes shown on a HUD toolbar. PlayerObject
 * refreshes its hits every frame and sorts them nearest first. Utils.GetAttachSurfaceAtCursor
 * reads the nearest of those hits through SystemHolder.instance, so the holder's Awake must run
 * before anything reads it. In Start, InteractionModeSelector sets up every mode against GameHud's
 * root and activates the first one. After that, each frame it switches mode on number keys when
 * that mode's research is unlocked, then updates the current mode. The two interfaces declare what
 * an object needs in order to be disintegrated or interacted with from a mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public class SystemHolder : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it is null until that runs, and a later holder's Awake replaces it.
    /// </summary>
    public static SystemHolder instance;
    public World world = new World();
    public PlayerObject playerObject;
    public InputActionManager inputActionManager = new InputActionManager();

    void Awake() => instance = this;
}

public class PlayerObject : MonoBehaviour
{
    public Camera playerCamera;
    public RaycastHit[] raycastHits;
    public int raycastHitsCount;

    void Update()
    {
        var view = playerCamera.transform;
        // Takes every hit within 1000 units on all layers, since ~0 sets every mask bit, then
        // sorts them so that index 0 is the nearest hit.
        raycastHits = Physics.RaycastAll(view.position, view.forward, 1000, ~0).OrderBy(hit => hit.distance).ToArray();
        raycastHitsCount = raycastHits.Length;
    }
}

public class GameHud : MonoBehaviour
{
    public VisualElement root = new VisualElement();
    public Label leftClickPrompt = new Label(), rightClickPrompt = new Label();

    void Awake()
    {
        root.Add(new VisualElement { name = "bottom-center" });
        root.Add(leftClickPrompt);
        root.Add(rightClickPrompt);
    }

    public void ChangeLeftClickPrompt(string text, bool enabled) => change(leftClickPrompt, text, enabled);
    public void ChangeRightClickPrompt(string text, bool enabled) => change(rightClickPrompt, text, enabled);

    static void change(Label prompt, string text, bool enabled)
    {
        prompt.text = text;
        prompt.SetEnabled(enabled);
    }
}

public static class InputFixed
{
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
}

public static class SUtil
{
    public static void DebugAssert(bool condition, string message) => System.Diagnostics.Debug.Assert(condition, message);

    /// <summary>
    /// Unlike DebugAssert, whose call only exists in builds that define DEBUG, this check runs in
    /// every build and throws with the message prefixed.
    /// </summary>
    public static void ReleaseAssert(bool condition, string message)
    {
        if (!condition)
        {
            throw new Exception("Assertion failed: " + message);
        }
    }
}

public static class Utils
{
    public static readonly Vector3 INVALID_VECTOR3 = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);

    public class PlacementInfo
    {
        public bool valid;
        public Vector3 position, normal;
    }

    public static PlacementInfo GetAttachSurfaceAtCursor(float range)
    {
        var player = SystemHolder.instance.playerObject;
        // Only the nearest hit counts. With hits at 3 and 12 and a range of 10, the hit at 3 is
        // used. With a single hit at 12, a default PlacementInfo comes back, with valid false and
        // zero vectors.
        if (player.raycastHitsCount == 0 || player.raycastHits[0].distance > range)
        {
            return new PlacementInfo();
        }
        return new PlacementInfo { valid = true, position = player.raycastHits[0].point, normal = player.raycastHits[0].normal };
    }

    public static T getPropBehaviour<T>(Transform transform) => transform.GetComponentInParent<T>();

    public static Vector3 alignObjectToSurface(Vector3 normal)
    {
        var upright = new Transform();
        upright.LookAt(normal);
        upright.Rotate(new Vector3(90, 0, 0));
        return upright.eulerAngles;
    }
}

namespace VisualElements
{
    public class ToolbarElement : VisualElement
    {
        List<VisualElement> selectable = new List<VisualElement>();

        public void AddSelectableElementToArray(VisualElement element)
        {
            selectable.Add(element);
            Add(element);
        }

        public void SelectByIndex(int index)
        {
            // An index outside the list, such as -1, removes the selected class from all elements.
            for (int i = 0; i < selectable.Count; i++)
            {
                selectable[i].EnableInClassList("selected", i == index);
            }
        }
    }
}

public abstract class InteractionMode : MonoBehaviour
{
    public GameHud gameHud;
    public Camera mainCamera;
    public Transform interactorTransform;
    public float interactDistance = 10;
    public bool cameFromSuperTool;

    public abstract ResearchId requiredResearch { get; }
    public virtual string GetUIID() => GetType().Name;
    public virtual string GetEnglishName() => GetType().Name;
    public virtual void SetupMode(VisualElement root) { }
    public virtual void ActivateMode() { }
    /// <summary>
    /// Resets cameFromSuperTool; an override loses that reset unless it calls base.
    /// </summary>
    public virtual void DeactivateMode() => cameFromSuperTool = false;
    public virtual bool ModeUpdate() => false;
    public virtual bool ObjectOfInterestUnderCursor() => false;
}

public class InteractionModeSelector : MonoBehaviour
{
    public InteractionMode[] modes;
    public int current;
    VisualElements.ToolbarElement toolbar = new VisualElements.ToolbarElement { name = "mode-toolbar" };

    void Start()
    {
        var root = FindObjectOfType<GameHud>().root;
        foreach (var mode in modes)
        {
            mode.SetupMode(root);
            toolbar.AddSelectableElementToArray(new Label { name = mode.GetUIID(), text = mode.GetEnglishName() });
        }
        root.Add(toolbar);
        // modes must not be empty, and current starts at 0, matching the mode activated here.
        modes[0].ActivateMode();
        toolbar.SelectByIndex(0);
    }

    void Update()
    {
        for (int i = 0; i < modes.Length; i++)
        {
            // KeyCode.Alpha1 + i maps the first mode to key 1, the second to 2, and so on. A key
            // whose mode's research is locked does nothing. Pressing the current mode's key
            // deactivates and then reactivates that mode.
            if (InputFixed.GetKeyDown(KeyCode.Alpha1 + i) && SystemHolder.instance.world.data.researchData.getUnlocked(modes[i].requiredResearch))
            {
                SkipToMode(i);
            }
        }
        modes[current].ModeUpdate();
    }

    /// <summary>
    /// mode must be an element of modes for the resulting index to be usable.
    /// </summary>
    public void SkipToMode(InteractionMode mode) => SkipToMode(Array.IndexOf(modes, mode));

    /// <summary>
    /// The old mode is deactivated while current still points at it; only then is the new mode
    /// activated and highlighted.
    /// </summary>
    public void SkipToMode(int index)
    {
        modes[current].DeactivateMode();
        current = index;
        modes[current].ActivateMode();
        toolbar.SelectByIndex(current);
    }
}

public interface IDisintegrate
{
    void Disintegrate(InteractionMode interactionMode);
    bool CanBeDisintegrated(InteractionMode interactionMode);
    InventoryItemPrototypeId GetCost(InteractionMode interactionMode);
    GameObject GetGameObject();
}

public interface IInteractable
{
    void GetPrimaryVerb(out string text, out bool actionEnabled);
    void Interact(InteractionMode interactionMode);
    bool IsInteractable(InteractionMode interactionMode);
    GameObject GetGameObject();
}
