/*
 * One row in the depot panel's vehicle grid. DepotPanel.Refresh sets m_depotPanel and
 * m_vehicleIndex and then calls Refresh, which reads the panel's copy m_tempDepot for the name,
 * model and condition. Clicking selects the live vehicle in the InfoTool, the delete button queues
 * a SetVehicleAction, and the sell tooltip shows the copy's selling price.
 */
using System;
using UnityEngine;

public class DepotVehicle : MonoBehaviour
{
    [System.NonSerialized]
    private GameState m_gameState;
    [System.NonSerialized]
    private PlayerBase m_player;
    [System.NonSerialized]
    private ToolsController m_toolsController;
    [System.NonSerialized]
    public DepotPanel m_depotPanel;
    public UILabel m_titleLabel;
    public UILabel m_conditionLabel;
    public Button m_deleteButton;
    public Tooltip m_sellTooltip;
    public int m_vehicleIndex;

    public DepotVehicle()
    {
        return;
    }
    
    private void Awake()
    {
        // Each tag must be present in the scene; otherwise GetComponent is called on null and this
        // throws.
        this.m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
        this.m_player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
        this.m_toolsController = GameObject.FindGameObjectWithTag("PlayerTools").GetComponent<ToolsController>();
    }
    
    public void Refresh()
    {
        string name = this.m_depotPanel.m_tempDepot.m_vehicles[this.m_vehicleIndex].GetName();
        string idString = Locale.Get("OBJECT_NAME_" + this.m_depotPanel.m_tempDepot.m_vehicles[this.m_vehicleIndex].m_prefab.m_id);
        this.m_titleLabel.text = name + "\n" + string.Format(Locale.Get("GUI_INFO_MODEL_NAME_PATTERN"), idString);
        // Condition is fixed point with 1<<30 meaning full. Multiplying by 100 in long arithmetic
        // and shifting right by 30 gives a whole percentage; for example, 1<<29 gives 50.
        this.m_conditionLabel.text = Locale.FormatPercentage((int)(this.m_depotPanel.m_tempDepot.m_vehicles[this.m_vehicleIndex].m_condition * (long)100 >> 30));
    }

    private void OnActivate()
    {
        return;
    }

    private void OnButtonPress()
    {
        InfoTool component = this.m_toolsController.GetComponent<InfoTool>();
        if (this.m_depotPanel == null)
        {
            return;
        }
        if (this.m_depotPanel.m_depot == null)
        {
            return;
        }
        // The index is checked against the live array because that array may have shrunk since the
        // rows were last refreshed.
        if (this.m_depotPanel.m_depot.m_vehicles != null && (int)this.m_depotPanel.m_depot.m_vehicles.Length > this.m_vehicleIndex)
        {
            component.SelectedObject = this.m_depotPanel.m_depot.m_vehicles[this.m_vehicleIndex];
        }
    }

    private void OnDeletePress()
    {
        // The vehicle's ID and number come from the copy, and the index is the row's slot in the
        // depot.
        this.m_gameState.m_actionManager.AddAction(new SetVehicleAction(this.m_depotPanel.m_depot, (DepotData)null, this.m_vehicleIndex, this.m_depotPanel.m_tempDepot.m_vehicles[this.m_vehicleIndex].m_id, this.m_depotPanel.m_tempDepot.m_vehicles[this.m_vehicleIndex].m_number, (VehicleObject)null, this.m_player));
    }

    private void OnSellTooltip()
    {
        long num = this.m_depotPanel.m_tempDepot.CalculateSellingPrice(this.m_vehicleIndex);
        this.m_sellTooltip.m_tooltipText = string.Concat(Locale.Get("GUI_DEPOTPANEL_SELL"), "\n\n", string.Format(Locale.Get("GUI_DEPOTPANEL_PRICE_PATTERN"), Locale.FormatMoneyLong(num)));
    }
}
