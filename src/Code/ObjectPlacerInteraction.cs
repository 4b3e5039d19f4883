/*
 * Places new props chosen from a fixed list of prototypes at the cursor, with Q and E cycling the
 * choice and a hologram marking the target spot. SetupMode builds a toolbar with one icon per
 * entry of buildingOptions between two key-glyph prompts, plus a holder under the "bottom-center"
 * element. ActivateMode attaches the toolbar, and DeactivateMode detaches it and destroys any
 * hologram. Each ModeUpdate first moves or removes the hologram through DoPlacementHologram, which
 * records the last valid surface in lastInfo. A left click then queues a PlacePropUsingItemData
 * built from lastInfo and the selected index. SetupMode must run before activation, because the
 * holder and toolbar are created there.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class ObjectPlacerInteraction : InteractionMode
{
    public float maxPlacementDistance = 10;


    /// <summary>
    /// An entry's position here is both its toolbar slot and its value of currentPlaceableIndex;
    /// sprite paths and element names come from the lowercased enum name, for example BioVat
    /// becomes "icon-biovat".
    /// </summary>
    private PropPrototypeId[] buildingOptions = {
        PropPrototypeId.BioVat,
        PropPrototypeId.Reducer,
        PropPrototypeId.Loom,
        PropPrototypeId.NanitePress,
        PropPrototypeId.Cauldron,
        PropPrototypeId.VendingMachine,
        PropPrototypeId.PlaceableLamp
    };

    public GameObject hologram;
    public GameObject hologramPrefab;
    /// <summary>
    /// Kept across activations; ActivateMode reapplies it to the toolbar.
    /// </summary>
    protected int currentPlaceableIndex = 0;

    /// <summary>
    /// Set only when the surface is valid and cleared to null after a placement; destroying the
    /// hologram over an invalid surface leaves it as it was, but clicks need a live hologram
    /// anyway.
    /// </summary>
    protected Utils.PlacementInfo lastInfo;

    protected VisualElements.ToolbarElement prefabBar;
    VisualElement prefabBarHolder;
    public override ResearchId requiredResearch => ResearchId.Itemization;

    public override string GetUIID() => "placer-mode";

    public override string GetEnglishName() => "Object Placer mode";

    public override void SetupMode(VisualElement root)
    {
        base.SetupMode(root);

        prefabBar = new VisualElements.ToolbarElement()
        {
            name = "prefab-toolbar"
        };
        prefabBar.AddToClassList("small");

        var buildingSelectLeftPrompt = new VisualElement()
        {
            name = "left-prompt"
        };
        buildingSelectLeftPrompt.AddToClassList("prompt");
        // Glyphs for the Q and E keys that step the selection left and right.
        buildingSelectLeftPrompt.style.backgroundImage = new StyleBackground(Resources.Load<Sprite>("KeyboardGlyphs/Default/keyboard_q"));

        var buildingSelectRightPrompt = new VisualElement()
        {
            name = "left-prompt"
        };
        buildingSelectRightPrompt.AddToClassList("prompt");
        buildingSelectRightPrompt.style.backgroundImage = new StyleBackground(Resources.Load<Sprite>("KeyboardGlyphs/Default/keyboard_e"));


        prefabBar.Add(buildingSelectLeftPrompt);
        foreach (PropPrototypeId id in buildingOptions)
        {
            VisualElement label = new VisualElement()
            {
                name = "icon-" + id.ToString().ToLower()
            };
            label.AddToClassList("square-icon");
            label.style.backgroundImage = new StyleBackground(Resources.Load<Sprite>("Sprites/icon-" + id.ToString().ToLower()));
            // Added as selectable elements so that SelectByIndex can highlight them by the same
            // index used for buildingOptions.
            prefabBar.AddSelectableElementToArray(label);
        }
        prefabBar.Add(buildingSelectRightPrompt);

        prefabBarHolder = new VisualElement();
        // Auto height with no shrink lets the holder size itself to the toolbar.
        prefabBarHolder.style.height = new StyleLength(StyleKeyword.Auto);
        prefabBarHolder.style.flexShrink = 0;
        root.Q<VisualElement>("bottom-center").Add(prefabBarHolder);
    }

    /// <summary>
    /// Because an invalid surface destroys the hologram, the next call instantiates a fresh one, so
    /// the hologram is rebuilt each frame while the cursor is off any surface.
    /// </summary>
    private void DoPlacementHologram()
    {
        if (hologram == null)
        {
            SpawnHologram();
        }

        var attachPoint = Utils.GetAttachSurfaceAtCursor(maxPlacementDistance);

        if (attachPoint.valid)
        {
            hologram.transform.position = attachPoint.position;

            // Same orientation step as in move mode: aim forward along the normal, then turn 90
            // degrees about X so local up matches the normal.
            hologram.transform.LookAt(attachPoint.position + attachPoint.normal);
            hologram.transform.Rotate(new Vector3(90, 0, 0));
            lastInfo = attachPoint;
        }
        else
        {
            if (hologram != null)
            {
                Destroy(hologram.gameObject);
                hologram = null;
            }
        }
    }

    private void SpawnHologram()
    {
        hologram = Instantiate(hologramPrefab);
    }

    protected virtual void ChangeSelection(int step)
    {
        // Adding Length before the modulo keeps the result non-negative: with 7 options and index
        // 0, a step of -1 gives (7+0-1)%7 = 6, the last entry.
        int idx = (buildingOptions.Length + currentPlaceableIndex + step) % buildingOptions.Length;
        // The index comes out unchanged only when step is a multiple of the option count; then the
        // toolbar is left alone.
        if (idx == currentPlaceableIndex)
        {
            return;
        }
        currentPlaceableIndex = idx;
        prefabBar.SelectByIndex(idx);
    }

    protected virtual void PlaceNewHologram()
    {
        if (lastInfo == null)
        {
            return;
        }
        if (lastInfo.valid)
        {
            // The rotation comes from alignObjectToSurface on the stored normal, not from the
            // hologram's transform.
            SystemHolder.instance.inputActionManager.add(new PlacePropUsingItemData()
            {
                propPrototypeId = buildingOptions[currentPlaceableIndex],
                position = lastInfo.position,
                eulerRotation = Utils.alignObjectToSurface(lastInfo.normal)
            });
            // Clearing both hologram and lastInfo makes the next update spawn a new hologram and
            // wait for a fresh surface hit.
            Destroy(hologram);
            hologram = null;
            lastInfo = null;
        }
    }

    public override void ActivateMode()
    {
        base.ActivateMode();
        prefabBarHolder.Add(prefabBar);
        prefabBar.SelectByIndex(currentPlaceableIndex);
    }

    public override void DeactivateMode()
    {
        base.DeactivateMode();
        prefabBarHolder.Remove(prefabBar);
        if (hologram != null)
        {
            Destroy(hologram.gameObject);
            hologram = null;
        }
        // Disabling the component stops Unity from calling its per-frame methods until something
        // enables it again.
        enabled = false;
    }

    public override bool ModeUpdate()
    {
        DoPlacementHologram();
        gameHud.ChangeLeftClickPrompt("", true);

        if (hologram != null)
        {
            if (lastInfo == null)
            {
                return false;
            }
            if (lastInfo.valid)
            {
                gameHud.ChangeLeftClickPrompt("Place " + buildingOptions[currentPlaceableIndex].ToString(), true);
            }
            else
            {
                gameHud.ChangeLeftClickPrompt("Placement Blocked", true);
            }
        }

        // A click is taken only with a live hologram; Q is tested only when no click happened,
        // while E is always tested, so Q and E pressed together step -1 then +1 and end on the
        // starting index.
        if (InputFixed.GetMouseButtonDown(0) && hologram != null)
        {
            PlaceNewHologram();
            return true;
        }
        else if (InputFixed.GetKeyDown(KeyCode.Q))
        {
            ChangeSelection(-1);
        }
        if (InputFixed.GetKeyDown(KeyCode.E))
        {
            ChangeSelection(1);
        }
        return false;
    }
}
