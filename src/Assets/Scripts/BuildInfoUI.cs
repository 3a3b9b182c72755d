/*
 * While a building is attached to the cursor, this positions a floating panel above it on screen
 * each frame and shows a message explaining why the placement would be rejected. It hides the
 * description panel for a few building kinds. It scans the footprint cells for water, trees and
 * models so the flat-land message can be made more specific. Then it maps the current select
 * mode's CanPlace result to a line of text. The rule panel is shown only when some message was
 * written, and both panels are hidden when nothing is on the cursor.
 */
using UnityEngine;
using TMPro;

public class BuildInfoUI : MonoBehaviour
{
    public Transform buildRuleParent;
    public TextMeshProUGUI ruleTextUI;
    public Transform buildDescParent;

    void Start()
    {

    }

    void Update()
    {
        Building cursor = GameUI.inst.CursorObj;
        if( cursor ) {
            Building building = cursor.GetComponent<Building>();
            // Roads, bridges, iron mines and quarries show no description panel; every other
            // building shows it.
            if(building.UniqueName == "road" || building.UniqueName == "bridge" || building.UniqueName == "ironmine" || building.UniqueName == "quarry")
            {
                buildDescParent.gameObject.SetActive(false);
            } else {
                buildDescParent.gameObject.SetActive(true);
            }

            // The panel sits 1.75 units above the building's height: size.y 4 gives 5.75, but the
            // keep uses half its height, so the same size gives 3.75.
            var height = 1.75f + building.size.y;
            if(building.UniqueName == "keep")
            {
                height = 1.75f + building.size.y * 0.5f;
            }
            // Half of size.x and size.z is added to the cursor position, so a 2x3 footprint shifts
            // the anchor by 1 on x and 1.5 on z before it is converted to screen space.
            var pos = cursor.transform.position + new Vector3(building.size.x * 0.5f, height, building.size.z * 0.5f);
            var screenPos = Mathff.WorldPosToScreen(pos, GameUI.inst.rectT);
            GetComponent<RectTransform>().anchoredPosition = screenPos;

            // These flags are only read in the MustBeOnFlatLand case, to replace the generic
            // flat-land message with a specific cause.
            bool doesAnyCellTouchWater = false;
            bool doesAnyCellTouchStone = false;
            bool doesAnyCellTouchTrees = false;
            building.ForEachTileInBounds((x, z, c) => {
                if (c.Type == ResourceType.Water) {
                    doesAnyCellTouchWater = true;
                }
                if(c.TreeAmount > 0) {
                    doesAnyCellTouchTrees = true;
                }
                // Any cell with a non-empty Models list sets the stone flag; a null list is
                // skipped.
                if(c.Models != null && c.Models.Count > 0) {
                    doesAnyCellTouchStone = true;
                }
            });

            Cell centerCell = World.inst.GetCellData(cursor.transform.position);
            // Text is cleared each frame so the final SetActive can show the rule panel only when
            // a case below wrote a message.
            ruleTextUI.text = string.Empty;
            // With no cell under the cursor position, the out-of-bounds message is forced visible
            // and the method returns early, leaving the description panel in the state set above.
            if( centerCell == null ) {
                ruleTextUI.text = "那里是界外了，陛下。";
                buildRuleParent.gameObject.SetActive(true);
                return;
            } else {

                var result = GameUI.inst.CurrSelectMode.CanPlace();
                switch (result) {
                    case PlacementValidationResult.OutsideOfTerritory:
                        ruleTextUI.text = "那里离我们的道路太原了，陛下。";
                        // Before any road exists, a road on the cursor gets the first-road message
                        // instead of the distance message.
                        if( Player.inst.DoesAnyBuildingHaveUniqueName("road") == false && cursor.GetComponent<Road>() != null ) {
                            ruleTextUI.text = "第一条路必须毗邻要塞。";
                        }
                        break;
                    case PlacementValidationResult.BridgeNotInWater:
                        ruleTextUI.text = "桥梁只能建造在水上，陛下。";
                        break;
                    case PlacementValidationResult.PierNotInWater:
                        ruleTextUI.text = "码头只能建造在水里，陛下。";
                        break;
                    case PlacementValidationResult.RoadNotOnLand:
                        ruleTextUI.text = "Roads can only go on cleared land, sire.";
                        break;
                    case PlacementValidationResult.RoadCoverage:
                        ruleTextUI.text = "道路必须接壤其他的道路，陛下。";
                        break;
                    case PlacementValidationResult.MustBeOnFertileLand:
                        ruleTextUI.text = "这里的土壤不够肥沃。";
                        break;
                    case PlacementValidationResult.MustBeOnFlatLand:
                        ruleTextUI.text = "必须在平地上，陛下。";
                        // Later checks overwrite earlier ones, so water wins over stone, stone
                        // over trees, and trees over the generic text.
                        if( doesAnyCellTouchTrees ) {
                            ruleTextUI.text = "先清理这里的树木，陛下。";
                        }
                        if( doesAnyCellTouchStone ) {
                            ruleTextUI.text = "被石头挡住了，陛下。";
                        }
                        if(doesAnyCellTouchWater ) {
                            ruleTextUI.text = "无法建造在水上，陛下。";
                        }
                        break;
                    case PlacementValidationResult.ExistingStructure:
                        ruleTextUI.text = "被已有的建筑挡住了，陛下。";
                        break;
                    case PlacementValidationResult.ForesterNotNearTrees:
                        ruleTextUI.text = "林务员必须在可用的树木附近，陛下。";
                        break;
                    case PlacementValidationResult.QuarryMustBeAdjacentToStone:
                        ruleTextUI.text = "Must be adjacent to usable stone, sire.";
                        break;
                    case PlacementValidationResult.IronMineMustBeAdjacentToIron:
                        ruleTextUI.text = "Must be adjacent iron, sire.";
                        break;
                    case PlacementValidationResult.OnlyStackOnCastleBlocks:
                        ruleTextUI.text = "必须建造在城墙顶上，陛下。";
                        break;
                    case PlacementValidationResult.ForesterTooCloseToForester:
                        ruleTextUI.text = "林务员太过靠近已有的林务员，陛下。";
                        break;
                    case PlacementValidationResult.MustBeUpAgainstRock:
                        ruleTextUI.text = "Scaffolding must be placed on top of rock, sire.";
                        break;
                    case PlacementValidationResult.TooManyIronMines:
                        ruleTextUI.text = "Iron deposit too crowded - iron deposit can only support 2 mines.";
                        break;
                    case PlacementValidationResult.TooManyQuarries:
                        ruleTextUI.text = "Stone deposit too crowded - stone deposit can only support 2 quarries.";
                        break;
                    case PlacementValidationResult.CastleBlockNoSupport:
                        ruleTextUI.text = "Not enough support to build this high, sire. Build surrounding blocks first.";
                        break;
                    case PlacementValidationResult.QuarryMustFaceRock:
                        ruleTextUI.text = "Quarry must be oriented toward the stone face, sire.";
                        break;
                    case PlacementValidationResult.IronMineMustFaceRock:
                        ruleTextUI.text = "Iron Mine must be oriented toward the iron deposit, sire.";
                        break;
                    // Valid, and any result without a case here, leaves the text empty, so the
                    // rule panel is hidden.
                    case PlacementValidationResult.Valid:
                        break;
                    
                }
            }

            buildRuleParent.gameObject.SetActive(ruleTextUI.text != string.Empty );
        } else {
            // With nothing on the cursor, both panels are hidden.
            buildRuleParent.gameObject.SetActive(false);
            buildDescParent.gameObject.SetActive(false);
        }
    }
}
