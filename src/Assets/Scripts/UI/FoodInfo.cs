/*
 * Shows last year's food report in a panel while the pointer is over its trigger. Pointer enter
 * shows the panel and expires the timer. While the panel is active, Update rebuilds the text from
 * the player's last production and consumption figures each time the timer update returns true.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Text;

public class FoodInfo : MonoBehaviour {
    public static FoodInfo inst;

    public TextMeshProUGUI Text;
    public GameObject goldInfo;

    /// <summary>
    /// Reused for every rebuild and cleared at the start of each one.
    /// </summary>
    StringBuilder builder = new StringBuilder( 500 );

    private Timer timer = new Timer( 5 );

    void Start () {
        inst = this;
        goldInfo.SetActive( false );
    }
	
	void Update ()
    {
		if(goldInfo.activeSelf && timer.Update( Time.deltaTime ))
        {
            float lastYearProductionFood = (Player.inst.lastProduction.foodFarm + Player.inst.lastProduction.foodOrchard + Player.inst.lastProduction.foodBakery);
            builder.Clear();
            builder.Append( "Farms, orchards, and bakeries produce food.\n\n" );
            builder.Append( "<b>Last Year's Report:</b>\n" );
            builder.Append( "+ " );
            builder.Append( Mathf.RoundToInt( Player.inst.lastProduction.foodFarm ) );
            builder.Append( " food from farms\n" );
            builder.Append( "+ " );
            builder.Append( Mathf.RoundToInt( Player.inst.lastProduction.foodOrchard ) );
            builder.Append( " food from orchards\n" );
            builder.Append( "+ " );
            builder.Append( Mathf.RoundToInt( Player.inst.lastProduction.foodBakery ) );
            builder.Append( " food from bakeries\n" );
            builder.Append( "- " );
            builder.Append( Mathf.RoundToInt( Player.inst.lastConsumption.foodPeople ) );
            builder.Append( " eaten by homes\n" );
            builder.Append( "- " );
            builder.Append( Mathf.RoundToInt( Player.inst.lastConsumption.foodTaverns ) );
            builder.Append( " eaten by taverns\n" );
            builder.Append( "- " );
            builder.Append( Mathf.RoundToInt( Player.inst.lastConsumption.foodRot ) );
            builder.Append( " lost to exposure\n" );
            // Production is summed as floats and truncated, while consumption is rounded as one
            // sum, so the total can differ from the lines above. For example, 10.6 from farms
            // shows as 11 but counts as 10, and with 3.4 eaten the total is +7.
            int dfood = (int)lastYearProductionFood - Mathf.RoundToInt( Player.inst.lastConsumption.foodPeople + Player.inst.lastConsumption.foodTaverns + Player.inst.lastConsumption.foodRot );
            builder.Append( "---------------------\n" );
            // Only positive totals get an explicit plus; negatives carry their own minus sign, and
            // zero shows no sign.
            builder.Append( (dfood > 0 ? "+ " : string.Empty) );
            builder.Append( dfood );
            builder.Append( " total change last year\n" );

            Text.text = builder.ToString();
        }
	}

    public void OnPointerEnter()
    {
        goldInfo.SetActive( true );
        timer.ForceExpire();
    }

    public void OnPointerExit()
    {
        goldInfo.SetActive( false );
    }
}
