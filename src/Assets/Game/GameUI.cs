/*
 * Runs the in-game interaction layer. It manages the ghost building that follows the pointer
 * during placement, the cell selector and hover highlighter, the tooltip, and the detail panels
 * for the selected cell. Each frame, Update refreshes the tooltip, moves and validates the cursor
 * building through the current select mode and the bounds checker, and turns mouse and key input
 * into accepting, aborting or rotating the placement. OnBuild charges the cost, spawns the cursor
 * building and picks road or default mode; AcceptCursorObjPlacement hands it to that mode and may
 * stage the same building again for repeated placement. SelectCell records the selected cell and
 * notifies the structures involved, and selector redraws wait on a dirty flag that
 * UpdateCellSelector consumes once per frame.
 */
using Assets.Code.Interface;
using Assets.Code.UI;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Other systems reach the single instance through the static inst, which Awake assigns.
/// </summary>
public class GameUI : MonoBehaviour
{
    internal RectTransform rectT;

    public GameObject FootprintPrefab;
    /// <summary>
    /// Instance made in Awake. While placing, it is parented under the cursor building's model and
    /// scaled to its mesh bounds; otherwise it is detached and hidden.
    /// </summary>
    GameObject Footprint;
    /// <summary>
    /// Taken from the footprint's first child. Its validity decides whether a left release places
    /// the building and what colour the selector takes.
    /// </summary>
    BoundsChecker boundsChecker;

    public GameObject CellSelectorPrefab;
    public GameObject CellHighlighterPrefab;
    public GameObject ShareUI;
    public GameObject RecordUI;
    public Text LoadSaveTitle;
    public Canvas worldCanvas;
    public Camera WorldCamera;
    public Camera UICamera;
    /// <summary>
    /// CellSelector marks the selected cell or building; CellHighlighter follows the hovered cell
    /// every frame.
    /// </summary>
    GameObject CellSelector;
    GameObject CellHighlighter;
    /// <summary>
    /// Non-null while a building is being placed. Its cost has already been subtracted in OnBuild.
    /// </summary>
    public Building CursorObj;

    public ResourceText ResourceText;

    public GameObject tutorialSwipeHand;

    /// <summary>
    /// Falls back to 72 when Screen.dpi reports 0.
    /// </summary>
    public float dpi;

    /// <summary>
    /// Set by UpdateSelector and other callers, then cleared by UpdateCellSelector after one
    /// recolour and resize, so many changes in a frame cost one redraw.
    /// </summary>
    bool selectorDirty = false;

    public AnimationCurve scaleInCurve;

    public WorkerUI workerUI;
    public KeepUI keepUI;
    public OutputUI outputUI;
    public ResourceFilterUI resourceFilterUI;
    public DestructionCrewUI destructionCrewUI;
    public ConstructUI constructUI;
    public TileInfoUI tileInfoUI;
    public ResourceUI resourceUI;
    public PersonUI personUI;
    public BlacksmithFilterUI blacksmithUI;
    public BarracksUI barracksUI;
    public ChamberOfWarUI chamberOfWarUI;

    public GeneralUILarge generalLargeUI;
    public LevelUpUI levelUpUI;

    /// <summary>
    /// Moves the cursor building and accepts or aborts placement. OnBuild switches to
    /// RoadSelectMode for buildings in the "path" category and to DefaultSelectMode otherwise.
    /// </summary>
    internal SelectMode CurrSelectMode;
    internal RoadSelectMode RoadSelectMode = new RoadSelectMode();
    DefaultSelectMode DefaultSelectMode = new DefaultSelectMode();

    internal AudioSource cellSelectorSpeaker;
    internal AudioSource uiSpeaker;

    /// <summary>
    /// Seconds since a building was picked from the menu. A non-silent OnBuild resets it to 0, so a
    /// left release within 0.5 seconds cannot place that building.
    /// </summary>
    float BuildingPlacementFromMenuSafetyDelay = 0;

    public static GameUI inst = null;
    /// <summary>
    /// The footprint, bounds checker and default mode are created here rather than in Start because
    /// Awake runs before any Start, so SetCursorObject and Reset find them ready.
    /// </summary>
    private void Awake()
    {
        inst = this;

        Footprint = Instantiate(FootprintPrefab);
        boundsChecker = Footprint.transform.GetChild(0).GetComponent<BoundsChecker>();

        CurrSelectMode = DefaultSelectMode;
    }
    // Use this for initialization
    void Start()
    {
        CellHighlighter = Instantiate(CellHighlighterPrefab);
        CellSelector = Instantiate(CellSelectorPrefab);
        cellSelectorSpeaker = CellSelector.transform.GetComponentInChildren<AudioSource>();
        // The selector starts in Selecting mode but stays hidden until Reset and later selection
        // activate it.
        CellSelector.GetComponent<Selector>().mode = Selector.Mode.Selecting;

        uiSpeaker = GetComponent<AudioSource>();

        rectT = GetComponent<RectTransform>();

        dpi = Screen.dpi != 0 ? Screen.dpi : 72;

        workerUI.Init();
        constructUI.Init();

        // Runs after the selector, speakers and panel initialisation above, so the guards in Reset
        // find the objects present.
        Reset();

        Screen.orientation = ScreenOrientation.LandscapeLeft;
    }
    /// <summary>
    /// Returns the UI to idle: forgets the last build, cell and building, hides the selector,
    /// footprint and every panel, and drops any cursor building. The null checks let it run even
    /// when a panel field is unassigned.
    /// </summary>
    public void Reset()
    {
        LeftMouseDownWithCursorObj = false;
        lastBuildInfo = null;
        lastCell = null;
        lastBuilding = null;
        if (CellSelector) CellSelector.SetActive(false);
        if (Footprint) Footprint.SetActive(false);

        if (workerUI) workerUI.SetVisible(false);
        if (keepUI) keepUI.gameObject.SetActive(false);
        if (outputUI) outputUI.gameObject.SetActive(false);
        if (constructUI) constructUI.gameObject.SetActive(false);
        if (personUI) personUI.gameObject.SetActive(false);
        if (resourceFilterUI) resourceFilterUI.gameObject.SetActive(false);
        if (destructionCrewUI) destructionCrewUI.gameObject.SetActive(false);
        if (blacksmithUI) blacksmithUI.gameObject.SetActive(false);
        if (barracksUI) barracksUI.gameObject.SetActive(false);
        if (chamberOfWarUI) chamberOfWarUI.gameObject.SetActive(false);
        if (generalLargeUI) generalLargeUI.gameObject.SetActive(false);

        AdvisorUI.Hide();
        BuildingIssueButton.inst.Reset();

        // No refund here: the cursor building is destroyed without returning its gold.
        if (CursorObj) AbortCursorObjPlacement(false);

        // The current mode is told to abort before being replaced by the default mode, even when
        // there was no cursor building.
        CurrSelectMode.AbortPlacement();
        CurrSelectMode = DefaultSelectMode;
    }

    /// <summary>
    /// Combines the mouse pointer check with one check per active touch by finger id. Any hit makes
    /// the result true.
    /// </summary>
    public bool PointerOverUI()
    {
        bool toRet = EventSystem.current.IsPointerOverGameObject();

        if (Input.touchSupported)
        {
            for(int x=0;x < Input.touchCount;x++)
            {
                toRet |= EventSystem.current.IsPointerOverGameObject(Input.GetTouch(x).fingerId);
            }
        }

        return toRet;
    }
    /// <summary>
    /// Also true while a cursor building exists and the mode says the press started on it, so
    /// callers treat that press as taken even away from UI.
    /// </summary>
    public bool WasEventConsumed()
    {
        return PointerOverUI() || ((CursorObj != null) && CurrSelectMode.downOnCursorObj);
    }

    public void AcceptCursorObjPlacement()
    {
        // The mode decides whether placement succeeds. The panels refresh only on success, but the
        // cursor is cleared and repeat logic runs either way.
        if (CurrSelectMode.AcceptPlacement(CursorObj))
        {
            // Placing the Keep starts year 1, logs it and sets up the initial workers at that
            // keep.
            if (CursorObj.GetComponent<Keep>())
            {
                Player.inst.CurrYear = 1;
                KingdomLog.TryLog("year", "- Year " + Player.inst.CurrYear + " -", KingdomLog.LogStatus.Neutral, 20, null, true);
                Player.inst.SetupInitialWorkers(CursorObj.GetComponent<Keep>());
            }
            workerUI.UpdateForNewSelection();
            outputUI.UpdateForNewSelection();
            resourceFilterUI.UpdateForNewSelection();
            destructionCrewUI.UpdateForNewSelection();
            blacksmithUI.UpdateForNewSelection();
            barracksUI.UpdateForNewSelection();
            chamberOfWarUI.UpdateForNewSelection();
        }

        // Recorded before the cursor is cleared. A silent OnBuild later puts the repeated copy at
        // this position.
        lastBuildingsPlacementPosition = CursorObj.transform.position;
        SetCursorObject(null);

        bool canPlaceAgain = CanPlaceAgain();
        // A castleblock is staged again at once. Other buildings wait until the pointer leaves the
        // current cell, which UpdateCellSelector detects by comparing against
        // waitToPlace_LastPlacedCell.
        if (lastBuildInfo.buildingObject.GetComponent<Building>().UniqueName == "castleblock")
        {
            if(canPlaceAgain) StageLastBuiltBuilding();
        }
        else if (canPlaceAgain)
        {
            waitToPlace_LastPlacedCell = GetCellSelected();
        }
        // The territory overlay stays visible only while a repeat is pending.
        if (!canPlaceAgain)
        {
            TerrainGen.inst.ShowTerritory(false);
        }
        LeftMouseDownWithCursorObj = false;
        UpdateSelector();

        // Even a successful placement warns when no builder is free.
        if (!Player.inst.AnyPossibleBuilders())
        {
            KingdomLog.TryLog("nobuilders", "My lord, no one is available to work on our new construction. Try closing nonessential buildings to free up workers and make new homes.", KingdomLog.LogStatus.Warning, 10.0f, null, false);
            Player.inst.keep.SetAdvisorMessage("nobuilders");
        }
    }

    public bool WaitingToPlaceAgain()
    {
        return waitToPlace_LastPlacedCell != null;
    }

    /// <summary>
    /// Needs a remembered build, resources at least its cost, and a name other than keep or
    /// chamberofwar, so those two are never repeated. If the cost exceeds current resources, this
    /// is false and Update cancels the pending repeat.
    /// </summary>
    public bool CanPlaceAgain()
    {
        return lastBuildInfo != null && Player.inst.Resources >= lastBuildInfo.buildingObject.GetComponent<Building>().Cost && lastBuildInfo.buildingObject.GetComponent<Building>().UniqueName != "keep" && lastBuildInfo.buildingObject.GetComponent<Building>().UniqueName != "chamberofwar";
    }

    /// <summary>
    /// Clears the pending wait first. The silent OnBuild then subtracts the cost again and moves
    /// the new copy to the last placement position.
    /// </summary>
    public void StageLastBuiltBuilding()
    {
        waitToPlace_LastPlacedCell = null;
        OnBuild(lastBuildInfo, true);
    }
    public void CancelWaitToPlace()
    {
        waitToPlace_LastPlacedCell = null;
        TerrainGen.inst.ShowTerritory(false);
    }

    /// <summary>
    /// Cell selected when the last placement was accepted. Non-null means a repeat is waiting for
    /// the pointer to hover a different cell.
    /// </summary>
    Cell waitToPlace_LastPlacedCell = null;
    Vector3 lastBuildingsPlacementPosition;

    /// <summary>
    /// lastCell is the selected cell. lastBuilding is the structure shown for the previous
    /// selection and is notified when the selection changes.
    /// </summary>
    Cell lastCell = null;
    Building lastBuilding = null;

    public Cell GetCellSelected() {
        return lastCell;
    }

    float timeSinceDown;
    Vector3 lastMousePos;

    /// <summary>
    /// Unscaled seconds the mouse has moved less than one pixel, measured by squared distance, so
    /// it keeps counting while game time is paused.
    /// </summary>
    float timeStill = 0;
    
    public void UpdateSelector()
    {
        selectorDirty = true;
    }
    Tooltip toolTip = null;
    /// <summary>
    /// Looks up the tooltip object by name on first use, then places it at the pointer converted
    /// into the canvas's world space and shows the text of a hovered hook.
    /// </summary>
    void UpdateTooltips()
    {
        if (toolTip == null)
        {
            toolTip = GameObject.Find("Tooltip").GetComponent<Tooltip>();
        }
        
        // delay tooltip
        if((Input.mousePosition - lastMousePos).sqrMagnitude < 1)
        {
            timeStill += Time.unscaledDeltaTime;
        }
        else
        {
            timeStill = 0;
        }
        
        lastMousePos = Input.mousePosition;

        Vector3 pos = Input.mousePosition;
        // Uses the canvas plane distance as depth so the converted point lands on the canvas
        // plane, not the camera's near plane.
        pos.z = GetComponent<Canvas>().planeDistance;
        Vector3 worldPos = GetComponent<Canvas>().worldCamera.ScreenToWorldPoint(pos);
        bool hoverReady = timeStill > 0.01f;

        TooltipHook toShow = null;
        // The loop does not stop at the first match, so the last hook in the list with isOver set
        // wins.
        for (int x = 0; x < TooltipHook.hooks.Count; x++)
        {
            if(TooltipHook.hooks[x].isOver)
                toShow = TooltipHook.hooks[x];
        }
        if (toShow)
        {
            toolTip.rt.position = worldPos;
            toolTip.tipText.text = toShow.toolTipText;
            toolTip.gameObject.SetActive(true);
        }
        else
        {
            toolTip.gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// Runs tooltips, then placement input, then unit-system right-click handling, and redraws the
    /// selectors last so flags set earlier in the frame take effect at once.
    /// </summary>
    void Update()
    {
        UpdateTooltips();

        if (!BuildUI.inst.Visible)
        {
            BuildInfoFloating.inst.HideInstant();
        }

        if (CursorObj)
        {
            Vector3 oldPos = CursorObj.transform.position;
            // The mode moves the cursor building before validity is checked, so the colour and the
            // placement decision reflect this frame's position.
            CurrSelectMode.Update();

            boundsChecker.UpdateValidity();
            CursorObj.SetValid(boundsChecker.IsValid());

            // Left presses are ignored while the level-up screen shows. Only a press made while a
            // cursor building exists can later place it.
            if (Input.GetMouseButtonDown(0) && !LevelUpUI.IsShowing())
            {
                LeftMouseDownWithCursorObj = true;
                leftMouseDownPos = Input.mousePosition;
            }
            if (Input.GetMouseButtonDown(1))
            {
                rightMouseDownPos = Input.mousePosition;
            }
            if (Input.GetMouseButtonDown(2))
            {
                middleMouseDownPos = Input.mousePosition;
            }

            BuildingPlacementFromMenuSafetyDelay += Time.unscaledDeltaTime;
            // Placement needs all of these: the press happened with a cursor building, the mode is
            // not moving, at least 0.5 seconds since picking from the menu, and fewer than 35
            // pixels of pointer travel. A longer drag, such as 60 pixels, does nothing.
            if (Input.GetMouseButtonUp(0) && LeftMouseDownWithCursorObj && !CurrSelectMode.Moving()
                && BuildingPlacementFromMenuSafetyDelay > 0.5f 
                && Vector3.Distance(leftMouseDownPos, Input.mousePosition) < 35f
                )
            {
                if (boundsChecker.IsValid()) AcceptCursorObjPlacement();
                else
                {
                    // An invalid spot pulses the territory overlay instead of placing.
                    TerrainGen.inst.PulseTerritory();
                }
            }
            // A right click with under 4 pixels of travel aborts placement and refunds the gold. A
            // longer right drag leaves placement alone.
            if (Input.GetMouseButtonUp(1) && Vector3.Distance(rightMouseDownPos, Input.mousePosition) < 4)
            {
                AbortCursorObjPlacement();
            }
            // Rotation comes from the R key or from a middle click that moved under 2 pixels.
            if (Input.GetKeyDown(KeyCode.R) || (Input.GetMouseButtonUp(2) && Vector3.Distance(middleMouseDownPos, Input.mousePosition) < 2))
            {
                RotateCursorObjPlacement();
            }

        }
        else if (WaitingToPlaceAgain() && !CanPlaceAgain())
        {
            // Without a cursor building, a pending repeat is dropped as soon as it can no longer
            // be afforded or repeated.
            CancelWaitToPlace();
        }

        // Right-button events reach the unit system whether or not a building is being placed.
        if (Input.GetMouseButtonDown(1))
        {
            UnitSystem.inst.TryHandleRightMouseDown();
        }
        if (Input.GetMouseButtonUp(1))
        {
            // Whatever the unit system returns, a right release hides the advisor, drops any
            // pending repeat and clears the selection.
            if (UnitSystem.inst.TryHandleRightMouseUp())
            {
            }
            
            AdvisorUI.Hide();
            CancelWaitToPlace();
            SelectCell(null);
            selectorDirty = true;
        }

        UpdateCellSelector();
    }

    Vector3 leftMouseDownPos;
    Vector3 middleMouseDownPos;
    Vector3 rightMouseDownPos;

    /// <summary>
    /// Cleared on accept, on OnBuild and on Reset, so a press made before the current cursor
    /// building existed cannot place it.
    /// </summary>
    bool LeftMouseDownWithCursorObj = false;

    /// <summary>
    /// Menu entry from the latest OnBuild. It is kept after placement so the same building can be
    /// staged again.
    /// </summary>
    BuildingCostUpdater lastBuildInfo = null;

    /// <summary>
    /// With refund set, only the gold part of the building's cost is added back. The mode is
    /// aborted, the overlay cleared and the cursor building destroyed.
    /// </summary>
    public void AbortCursorObjPlacement(bool refund = true)
    {
        if (refund && CursorObj) Player.inst.Resources.Add(FreeResourceType.Gold, CursorObj.Cost.Get(FreeResourceType.Gold));
        CurrSelectMode.AbortPlacement();
        TerrainGen.inst.ClearOverlay(true);
        if (CursorObj) Destroy(CursorObj.gameObject);
        SetCursorObject(null);
        UpdateSelector();
    }
    /// <summary>
    /// Road, bridge, ironmine and quarry ignore manual rotation; ironmine and quarry are turned by
    /// RotateCursorObjAuto instead.
    /// </summary>
    internal void RotateCursorObjPlacement()
    {
        if (CursorObj)
        {
            if (CursorObj.UniqueName == "road" ||
                CursorObj.UniqueName == "bridge" ||
                CursorObj.UniqueName == "ironmine" ||
                CursorObj.UniqueName == "quarry") return;
        
            Transform modelChild = CursorObj.transform.GetChild(0);
            if (modelChild)
            {
                // Turns the model 90 degrees around the vertical axis. When IsSquare is true the
                // pivot is offset by half the size, so a 2x2 building pivots at (1, 0, 1);
                // otherwise it pivots at (0.5, 0, 0.5) from the building position.
                if (CursorObj.IsSquare()) modelChild.RotateAround(CursorObj.transform.position + new Vector3(CursorObj.size.x * 0.5f, 0, CursorObj.size.z * 0.5f), new Vector3(0, 1, 0), 90);
                else modelChild.RotateAround(CursorObj.transform.position + new Vector3(0.5f, 0f, 0.5f), new Vector3(0, 1, 0), 90);
            }
        }
        UpdateSelector();
    }

    /// <summary>
    /// Intersects the pointer ray with the ground plane y = 0 and snaps the hit to the grid.
    /// OnBuild uses it for the first position of a new cursor building.
    /// </summary>
    public Vector3 GridPointerIntersection()
    {
        Ray input = PointingSystem.inst.GetRay();

        Plane ground = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));

        float DistanceToPlane;
        ground.Raycast(input, out DistanceToPlane);
        Vector3 hitPos = input.GetPoint(DistanceToPlane);

        hitPos = World.inst.SnapToGrid2D(hitPos);
        return hitPos;
    }
    /// <summary>
    /// Handles a left release in priority order: unit selection, then a worker under the ray, then
    /// the select mode, then a dragon, then the clicked cell. It returns true once one of them
    /// handles it.
    /// </summary>
    public bool TryHandleLeftMouseUp()
    {
        personUI.SetVisible(false);
        Ray input = PointingSystem.inst.GetRay();

        generalLargeUI.gameObject.SetActive(false);
        // When the unit system handles the click, the large general panel shows the first selected
        // army, and the cell selection and pending repeat are cleared.
        if (UnitSystem.inst && UnitSystem.inst.TryHandleLeftMouseUp())
        {
            if (UnitSystem.inst.selection.Count > 0)
            {
                generalLargeUI.SetSelectedArmy(UnitSystem.inst.selection[0]);
                generalLargeUI.gameObject.SetActive(true);
            }
            CancelWaitToPlace();
            SelectCell(null);
            selectorDirty = true;
            return true;
        }
        const float PEASANT_RADIUS = 0.1f;
        // Each worker is treated as a sphere of radius 0.1 at its position. The first one the ray
        // hits is selected, and every building panel is hidden in its favour.
        for (int x = 0, l = Player.inst.Workers.Count; x < l; x++)
        {
            if(Mathff.RaySphereIntersect(input, Player.inst.Workers.data[x].pos, PEASANT_RADIUS))
            {
                // select, etc
                personUI.SetSelectedPerson(Player.inst.Workers.data[x]);
                personUI.SetVisible(true);
                workerUI.SetVisible(false);
                constructUI.SetVisible(false);
                outputUI.gameObject.SetActive(false);
                resourceFilterUI.gameObject.SetActive(false);
                destructionCrewUI.gameObject.SetActive(false);
                blacksmithUI.gameObject.SetActive(false);
                barracksUI.gameObject.SetActive(false);
                chamberOfWarUI.gameObject.SetActive(false);
                tileInfoUI.SetVisible(false);
                generalLargeUI.gameObject.SetActive(false);
                return true;
            }
        }
        // With no worker hit, the selected person is cleared before the select mode and cell click
        // run.
        personUI.SetSelectedPerson(null);
        if (CurrSelectMode.TryHandleLeftMouseUp())
        {
            return true;
        }

        // You could use direct hit math here if you wanted. 
        // It's a little harder because setting cell height to zero is dangeorous (hills etc could be zero)
        Plane ground = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));
        float DistanceToPlane;
        ground.Raycast(input, out DistanceToPlane);
        Vector3 clickPos = input.GetPoint(DistanceToPlane);

        RaycastHit hitInfo;
        // The physics ray is limited to the distance to the ground plane, so only colliders before
        // that point count. A hit moves the click to the collider's bounds centre, and hitting a
        // Dragon makes it roar and ends handling.
        if (Physics.Raycast(input, out hitInfo, DistanceToPlane))
        {
            if (hitInfo.collider.GetComponent<Dragon>() != null)
            {
                hitInfo.collider.GetComponent<Dragon>().Roar();
                return true;
            }
            clickPos = hitInfo.collider.bounds.center;
        }

        Vector3 pos = World.inst.SnapToGrid2D(clickPos);

        Cell clickedCell = World.inst.GetCellData(pos);

        // A point off the map gives no cell, and false is returned.
        if (clickedCell != null)
        {
            World.inst.ClickCell(clickedCell);
            SelectCell(clickedCell);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Select a cell with the selector. 
    /// silent avoids playing a sound (default false)
    /// forceChange updates UI even if same cell (default false)
    /// </summary>
    /// <param name="cell"></param>
    /// <param name="silent"></param>
    /// <param name="forceChange"></param>
    public void SelectCell(Cell cell, bool silent = false, bool forceChange = false)
    {
        // Every call marks the selector dirty, including reselecting the same cell and clearing
        // the selection.
        UpdateSelector();
        if (cell != null)
        {
            // A cell covered by a structure is redirected to that structure's base cell, so
            // clicking any part of a building selects the same cell. The recursion stops once the
            // cell is its own bottom structure's cell.
            if (cell.OccupyingStructure.Count > 0)
            {
                var cBase = cell.BottomStructure.GetCell();
                if (cell != cBase) // keep going!
                {
                    SelectCell(cBase, silent, forceChange);
                    return;
                }
            }
            CellSelector.SetActive(true);
            CellSelector.GetComponent<Selector>().mode = Selector.Mode.Selecting;

            // Compared before lastCell is overwritten, so reselecting the same cell skips the
            // panel refresh, sound and overlay work unless forceChange is set.
            bool notSameCell = lastCell != cell;

            lastCell = cell;

            if (CursorObj)
                CursorObj.SendMessage("OnSelectionChanged", SendMessageOptions.DontRequireReceiver);


            if (notSameCell || forceChange)
            {
                workerUI.UpdateForNewSelection();
                tileInfoUI.UpdateForNewCell(cell);
                outputUI.UpdateForNewSelection();
                resourceFilterUI.UpdateForNewSelection();
                destructionCrewUI.UpdateForNewSelection();
                blacksmithUI.UpdateForNewSelection();
                barracksUI.UpdateForNewSelection();
                chamberOfWarUI.UpdateForNewSelection();

                bool shouldClearOverlay = false;

                // Falls back to the sub-structure when the cell has no top structure.
                Building topStruct = cell.TopStructure;
                if (topStruct == null) topStruct = cell.TopSubStructure;


                // The previously shown building is notified before the new one, so it can react to
                // losing selection.
                if (lastBuilding)
                    lastBuilding.SendMessage("OnSelectionChanged", SendMessageOptions.DontRequireReceiver);

                if (topStruct)
                {
                    topStruct.SendMessage("OnSelectionChanged", SendMessageOptions.DontRequireReceiver);

                    // A random selection sound plays only when no building is being placed and the
                    // structure has sounds.
                    if (CursorObj == null && (topStruct.SelectionSounds.Length > 0))
                    {
                        int soundIndex = UnityEngine.Random.Range(0, topStruct.SelectionSounds.Length);
                        string sound = topStruct.SelectionSounds[soundIndex];
                        SfxSystem.inst.PlayFromBank(sound, topStruct.Center());
                    }

                    // The overlay check uses TopStructure only, so a sub-structure alone never
                    // draws one. The overlay is kept when drawn, and cleared otherwise unless a
                    // building is being placed.
                    if (cell.TopStructure)
                    {
                        var io = cell.TopStructure.GetComponent<IOverlayUser>();
                        if (io != null)
                        {
                            if (io.OverlayWhenSelected)
                            {
                                io.DrawOverlay();
                                shouldClearOverlay = true;
                            }
                        }
                    }
                }

                lastBuilding = topStruct;

                if (CursorObj == null && !shouldClearOverlay)
                {
                    TerrainGen.inst.ClearOverlay(true);
                }

                UpdateVisibilityForSelectedCellUI();

                // Update terrain shader selector
                var cursP = new Vector4(CellSelector.transform.position.x, CellSelector.transform.position.z, 0, 0);
                // The shader gets the selector's x and z as the first two components and zeros for
                // the rest.
                TerrainGen.inst.UpdateCursorPosition(cursP);
            }
        }
        else
        {
            // Clearing the selection switches the selector to Highlighting mode, clears the
            // overlay and recomputes panel visibility.
            CellSelector.GetComponent<Selector>().mode = Selector.Mode.Highlighting;

            lastCell = null;

            TerrainGen.inst.ClearOverlay(true);
            UpdateVisibilityForSelectedCellUI();
        }

        // The build menu is hidden after every selection change, including a clear.
        BuildUI.inst.SetVisible(false);
    }

    /// <summary>
    /// Panels are shown only when no building is being placed and no villager is selected. An
    /// unfinished building shows the construct panel; a finished one shows the worker panel plus
    /// any secondary panel whose ShouldShow agrees. A bare cell shows tile info. With no cell
    /// selected, nothing changes.
    /// </summary>
    public void UpdateVisibilityForSelectedCellUI()
    {
        if (GetCellSelected() != null)
        {
            Building buildingToUse = GetCellSelected().TopStructure;
            if (buildingToUse == null) buildingToUse = GetCellSelected().TopSubStructure;

            bool capturedByMouse = personUI.villager != null;
            bool shouldShow = CursorObj == null && !capturedByMouse;
            // Example: a selected unfinished house gives construct visible, worker hidden, and all
            // six secondary panels hidden, because each depends on shouldShowWorkerUI.
            bool shouldShowConstructUI = (buildingToUse != null) && !buildingToUse.IsBuilt() && shouldShow;
            bool shouldShowWorkerUI = !shouldShowConstructUI && (buildingToUse != null) && shouldShow;

            bool showOutputUI = shouldShowWorkerUI && outputUI.ShouldShow();
            bool showResFilterUI = shouldShowWorkerUI && resourceFilterUI.ShouldShow();
            bool showDestructionCrewUI = shouldShowWorkerUI && destructionCrewUI.ShouldShow();
            bool showBlacksmithUI = shouldShowWorkerUI && blacksmithUI.ShouldShow();
            bool showBarracksUI = shouldShowWorkerUI && barracksUI.ShouldShow();
            bool showCOWUI = shouldShowWorkerUI && chamberOfWarUI.ShouldShow();

            workerUI.SetVisible(shouldShowWorkerUI);
            constructUI.SetVisible(shouldShowConstructUI);
            outputUI.gameObject.SetActive(showOutputUI);
            resourceFilterUI.gameObject.SetActive(showResFilterUI);
            destructionCrewUI.gameObject.SetActive(showDestructionCrewUI);
            blacksmithUI.gameObject.SetActive(showBlacksmithUI);
            barracksUI.gameObject.SetActive(showBarracksUI);
            chamberOfWarUI.gameObject.SetActive(showCOWUI);

            bool showTileInfoUI = buildingToUse == null && CursorObj == null && !capturedByMouse;
            tileInfoUI.SetVisible(showTileInfoUI);
        }
    }

    /// <summary>
    /// The dirty part recolours and resizes the selector. The highlighter part runs every frame to
    /// follow the pointer and to trigger staged repeats.
    /// </summary>
    void UpdateCellSelector()
    {
        if (selectorDirty)
        {
            selectorDirty = false;

            if (CursorObj != null)
            {
                // Bluish when the cursor building's spot is valid, red when invalid, and white
                // when nothing is being placed.
                CellSelector.GetComponent<Selector>().SetColor(boundsChecker.IsValid() ? new Color(0.3f, 0.3f, 1, 1) : new Color(1, 0, 0, 1));
            }
            else
            {
                CellSelector.GetComponent<Selector>().SetColor(Color.white);
            }

            if (GetCellSelected() != null)
            {
                // Frames the cursor building if there is one, otherwise the selected cell's bottom
                // structure. A bare cell gets 1x1x1 bounds and no corner scale-in.
                Building shownBuilding = CursorObj != null ? CursorObj : GetCellSelected().BottomStructure;
                Vector3 pos = shownBuilding != null ? shownBuilding.Center() : GetCellSelected().Center;
                CellSelector.GetComponent<Selector>().SetTargetWorldBounds(
                    pos.xz(),
                    shownBuilding == null ? new Vector3(1, 1, 1) : shownBuilding.GetBounds());
                if (!shownBuilding)
                    CellSelector.GetComponent<Selector>().cornerScaleIn = 0;
            }
            
        }

        Selector s = CellHighlighter.GetComponent<Selector>();

        CellHighlighter.SetActive(true);

        // While placing or over UI, the highlighter shows as selecting. During placement it sits
        // at the cursor building's ground position plus half a cell.
        if (CursorObj != null || EventSystem.current.IsPointerOverGameObject())
        {
            s.mode = Selector.Mode.Selecting;

            if (CursorObj != null)
                CellHighlighter.transform.position = CursorObj.transform.position.xz() + new Vector3(0.5f, 0, 0.5f);
        }
        else
        {
            // Update highlighter
            Ray input = Camera.main.ScreenPointToRay(Input.mousePosition);
            Plane ground = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));
            float DistanceToPlane;
            ground.Raycast(input, out DistanceToPlane);
            Vector3 hitPos = input.GetPoint(DistanceToPlane);

            bool overArmy = UnitSystem.inst.WillSelectAnArmy() != null;

            Cell hoverCell = World.inst.GetCellData(hitPos);
            
            // Compares the first occupying structure of the hovered and selected cells, so
            // hovering any other cell of the selected building keeps the selecting look.
            bool sameAsLastCellBottomStructure = GetCellSelected() != null && GetCellSelected().OccupyingStructure != null && GetCellSelected().OccupyingStructure.Count > 0 && hoverCell != null && hoverCell.OccupyingStructure.Count > 0 && hoverCell.OccupyingStructure[0] == GetCellSelected().OccupyingStructure[0];

            if (hoverCell == GetCellSelected() || sameAsLastCellBottomStructure || overArmy)
            {
                s.mode = Selector.Mode.Selecting;
            }
            else
            {
                s.mode = Selector.Mode.Highlighting;
            }
            if (hoverCell != null)
            {
                Building bottomStruct = hoverCell.BottomStructure;
                Vector3 pos = bottomStruct != null ? bottomStruct.Center() : hoverCell.Center;
                // Moves toward the target by unscaledDeltaTime times 40 each frame. At 60 fps that
                // is about two thirds of the gap per frame; below 40 fps the factor passes 1, and
                // Lerp clamps it, so the highlighter snaps.
                s.transform.position = Vector3.Lerp(s.transform.position.xz(), pos.xz(), Time.unscaledDeltaTime * 40f);
                s.SetTargetWorldBounds(
                    s.transform.position,
                    bottomStruct == null ? new Vector3(1, 1, 1) : bottomStruct.GetBounds());
            }

            // If waiting to place again, move to new cell when hitting a new cell
            if (WaitingToPlaceAgain() && hoverCell != waitToPlace_LastPlacedCell)
            {
                // Staging makes a new cursor building, so the next frame takes the placement
                // branch instead.
                StageLastBuiltBuilding();
            }
        }
    }

    /// <summary>
    /// Orients the cursor building's model from its surroundings at newPos. Quarry faces an
    /// adjacent stone cell, ironmine faces an adjacent iron deposit, and smallhouse faces the first
    /// neighbouring path cell. Other buildings are left as they are.
    /// </summary>
    public void RotateCursorObjAuto(Vector3 newPos)
    {
        if (CursorObj == null) return;

        if (CursorObj.UniqueName == "quarry")
        {
            int i;
            int j;
            World.inst.ToGridCoord(newPos, out i, out j);
            Cell stoneCell = World.inst.GetCardinalAdjacentResource(i, j, ResourceType.Stone);
            if (stoneCell != null)
            {
                Vector3 diff = stoneCell.Position - newPos;
                // The LookRotation toward the resource is offset by -90 degrees for quarry, and by
                // -180 degrees below for ironmine, around the vertical axis.
                CursorObj.transform.GetChild(0).transform.rotation = Quaternion.LookRotation(diff) * Quaternion.AngleAxis(-90, new Vector3(0, 1, 0));
            }
        }
        if (CursorObj.UniqueName == "ironmine")
        {
            int i;
            int j;
            World.inst.ToGridCoord(newPos, out i, out j);
            Cell ironDepositCell = World.inst.GetCardinalAdjacentResource(i, j, ResourceType.IronDeposit);
            if (ironDepositCell != null)
            {
                Vector3 diff = ironDepositCell.Position - newPos;
                CursorObj.transform.GetChild(0).transform.rotation = Quaternion.LookRotation(diff) * Quaternion.AngleAxis(-180, new Vector3(0, 1, 0));
            }
        }
        if (CursorObj.UniqueName == "smallhouse")
        {
            int i;
            int j;
            World.inst.ToGridCoord(newPos, out i, out j);
            Cell[] neighbors = World.inst.GetNeighborCells(newPos);
            Cell connectedTo = null;
            for (int x = 0; x < neighbors.Length; x++)
            {
                if (neighbors[x] != null && neighbors[x].StructureCompareCategory("path"))
                {
                    connectedTo = neighbors[x];
                    break;
                }
            }

            if (connectedTo != null)
            {
                Vector3 diff = connectedTo.Position - newPos;
                // Only neighbours within 1.3 horizontal units count: a side neighbour at distance
                // 1 passes, a diagonal one at about 1.41 does not.
                if (diff.xz().magnitude < 1.3f)
                {
                    var rot = Quaternion.LookRotation(diff.xz());
                    CursorObj.transform.GetChild(0).rotation = rot;
                }
            }
        }
    }

    public void ShowShare()
    {
        ShareUI.SetActive(true);
        ShareUI.GetComponent<AnimatedTimeline>().Open();
    }

    // Build related functions

    public void OnShowBuildTabClicked(string tab)
    {
        // Opening a build tab while placing aborts the placement with a gold refund.
        if (CursorObj) AbortCursorObjPlacement();
        BuildUI.inst.SetVisible(true);
        SfxSystem.inst.PlayFromBank("ui_openbuildmenu", Camera.main.transform.position);
        BuildUI.inst.SetTabActive(tab);
    }
    public void OnHideBuildClicked()
    {
        BuildUI.inst.SetVisible(false);
        BuildInfoFloating.inst.Hide();
    }
    /// <summary>
    /// Makes B the cursor building, or clears it when B is null. B must have at least one
    /// MeshRenderer below it, since Aggregate without a seed throws on an empty sequence.
    /// </summary>
    public void SetCursorObject(Building B)
    {
        CursorObj = B;
        if (B != null)
        {
            var bounds = CursorObj.GetComponentsInChildren<MeshRenderer>().Select((rend) => { return rend.bounds; });
            // Bounds is a struct, so each step grows a copy and returns it, ending with the union
            // of every renderer's world bounds.
            var bounding = bounds.Aggregate((C, D) => { D.Encapsulate(C); return D; });
            // Expand adds 0.2 to the size, 0.1 per side; 2x1x2 bounds become 2.2x1.2x2.2, which
            // becomes the footprint scale below.
            bounding.Expand(0.2f);
            
            // Parented without keeping its world pose, then pinned to the bounds centre at ground
            // height with no rotation, so it stays flat under the model.
            Footprint.transform.SetParent(CursorObj.transform.GetChild(0).transform, false);
            Footprint.transform.position = new Vector3(bounding.center.x, 0, bounding.center.z);
            Footprint.transform.rotation = Quaternion.identity;

            var size = bounding.max - bounding.min;
            Footprint.transform.localScale = size;

            TerrainGen.inst.UpdateTerritoryTexture(B.GetComponent<Road>() != null );
            // Territory shows for every building except these named defensive and castle pieces
            // and the keep.
            if(B.UniqueName != "keep" && B.UniqueName != "castleblock" && B.UniqueName != "archer"
                && B.UniqueName != "ballista" && B.UniqueName != "gate" && B.UniqueName != "throneroom") TerrainGen.inst.ShowTerritory(true);
            Footprint.SetActive(true);
        }
        else
        {
            Footprint.transform.SetParent(null);
            Footprint.SetActive(false);
        }

        // Validity is reset on every change, so the first frame of a new placement starts valid
        // until UpdateValidity runs.
        boundsChecker.SetValid(true);
    }

    // Called when an item is pressed in the build menu
    public void OnBuild(BuildingCostUpdater buildInfo, bool silent = false)
    {
        // Recorded before any early return, so even a disabled or unaffordable entry becomes the
        // target of CanPlaceAgain.
        lastBuildInfo = buildInfo;
        LeftMouseDownWithCursorObj = false;

        // Only one cursor building exists at a time; another menu pick is ignored while placing.
        if (CursorObj) return;

        Building B = buildInfo.buildingObject.GetComponent<Building>();
        if (B == null) return;

        if (!buildInfo.Enabled)
        {
            SfxSystem.PlayUiCancel();
            BuildInfoFloating.inst.FlickerCostError();

            return;
        }

        // The full cost is taken up front. If it cannot be paid, nothing is spawned and no
        // feedback plays.
        if (Player.inst.Resources.TrySubtract(B.Cost))
        {
            BuildInfoFloating.inst.HideInstant();
            BuildUI.inst.SetVisible(false);
            // Instantiate Building and cursorObj
            Building newBuilding = Instantiate(B);
            newBuilding.Init();
            newBuilding.transform.parent = Player.inst.buildingContainer.transform;
            newBuilding.transform.position = GridPointerIntersection();

            SetCursorObject(newBuilding);

            timeSinceDown = Time.unscaledTime;

            // Path-category buildings such as roads use the road mode; all others use the default
            // mode.
            if (B.CategoryName == "path")
            {
                CurrSelectMode = RoadSelectMode;
            }
            else
            {
                CurrSelectMode = DefaultSelectMode;
            }
            // Set at once so WasEventConsumed reports the pointer as taken from the first frame.
            CurrSelectMode.downOnCursorObj = true;

            // A menu pick plays a sound and restarts the safety delay. A silent repeat moves the
            // copy to the last placement position and keeps the delay already built up, so it can
            // be placed at once.
            if (!silent)
            {
                SfxSystem.inst.PlayFromBank("ui_pickbuilding", Camera.main.transform.position);
                BuildingPlacementFromMenuSafetyDelay = 0;
            }
            else
            {
                newBuilding.transform.position = lastBuildingsPlacementPosition;
            }
        }
    }
}
