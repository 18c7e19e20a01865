/*
 * Shows one depot's vehicles, its free and total vehicle counts and its maintenance capacity.
 * Refresh copies the live depot's vehicle list into the private copy m_tempDepot while holding a
 * lock on the depot, then sizes the grid and gives each DepotVehicle row this panel and its index,
 * so the rows read only the copy. Update and OnEnable refresh while the depot's object ID is
 * nonzero and close the panel once it becomes zero. Renaming goes through the input dialog to
 * OnNameOK, which changes the copy at once and queues a SetNameAction for the live depot.
 */
using System;
using System.Threading;
using UnityEngine;

public class DepotPanel : SelectionPanel
{
    public UILabel m_titleLabel;
    public UILabel m_numberLabel;
    public ControlGrid m_vehiclesGrid;
    public InputDialog m_inputDialog;
    public VehicleShopDialog m_shopDialogPrefab;
    [System.NonSerialized]
    public DepotData m_depot;

    public DepotPanel()
    {
        return;
    }

    protected void Refresh()
    {
        int num;
        if (this.m_depot == null)
        {
            // On the first refresh the depot is taken from the selected object; the cast throws if
            // that object is not a DepotData.
            this.m_depot = (DepotData)this.m_object;
        }
        // The copy is built only once, so its name, number and other header fields are not re-read
        // from the live depot later; only OnNameOK changes the name afterwards.
        if (this.m_tempDepot == null)
        {
            DepotData depotDatum = new DepotData();
            depotDatum.m_prefabObject = this.m_depot.m_prefabObject;
            depotDatum.m_number = this.m_depot.m_number;
            depotDatum.m_name = this.m_depot.m_name;
            depotDatum.m_gameState = this.m_depot.m_gameState;
            depotDatum.m_nextID = this.m_depot.m_nextID;
            this.m_tempDepot = depotDatum;
        }
        this.m_titleLabel.text = this.m_tempDepot.GetName();
        // Retries until the lock is taken, each try waiting up to SYNCHRONIZE_TIMEOUT; there is no
        // way out of this loop if the lock is never released.
        while (!Monitor.TryEnter(this.m_depot, GameState.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            num = (this.m_depot.m_vehicles == null ? 0 : (int)this.m_depot.m_vehicles.Length);
            int length = (this.m_tempDepot.m_vehicles == null ? 0 : (int)this.m_tempDepot.m_vehicles.Length);
            // When the counts differ, the whole array is replaced and every slot starts as null.
            // For example, a live depot with 3 vehicles and a copy with 2 gives a new array of 3.
            // When the counts match, the existing entries are reused and overwritten field by
            // field.
            if (num != length)
            {
                this.m_tempDepot.m_vehicles = new DepotData.Vehicle[num];
            }
            for (int i = 0; i < num; i++)
            {
                if (this.m_tempDepot.m_vehicles[i] == null)
                {
                    // A new Vehicle is built only for an empty slot; the assignments below then
                    // refresh every field, whether the slot was new or reused.
                    this.m_tempDepot.m_vehicles[i] = new DepotData.Vehicle(this.m_depot, this.m_depot.m_vehicles[i].m_prefab, this.m_depot.m_vehicles[i].m_id, this.m_depot.m_vehicles[i].m_number, this.m_depot.m_vehicles[i].m_name);
                }
                this.m_tempDepot.m_vehicles[i].m_depot = this.m_depot;
                this.m_tempDepot.m_vehicles[i].m_prefab = this.m_depot.m_vehicles[i].m_prefab;
                this.m_tempDepot.m_vehicles[i].m_id = this.m_depot.m_vehicles[i].m_id;
                this.m_tempDepot.m_vehicles[i].m_condition = this.m_depot.m_vehicles[i].m_condition;
                this.m_tempDepot.m_vehicles[i].m_purchaseTime = this.m_depot.m_vehicles[i].m_purchaseTime;
                this.m_tempDepot.m_vehicles[i].m_number = this.m_depot.m_vehicles[i].m_number;
                this.m_tempDepot.m_vehicles[i].m_name = this.m_depot.m_vehicles[i].m_name;
            }
        }
        finally
        {
            // The lock is released even if copying throws.
            Monitor.Exit(this.m_depot);
        }
        // The grid and rows are updated outside the lock because they read only the copy.
        this.m_vehiclesGrid.m_number = num;
        this.m_vehiclesGrid.Refresh();
        for (int j = 0; j < num; j++)
        {
            DepotVehicle component = this.m_vehiclesGrid.m_controls[j].GetComponent<DepotVehicle>();
            component.m_depotPanel = this;
            component.m_vehicleIndex = j;
            component.Refresh();
        }
        // These counts are read straight from the live depot, outside the lock.
        DepotData mDepot = this.m_depot;
        string[] mTotalVehicles = new string[3];
        mTotalVehicles[0] = string.Format(Locale.Get("GUI_INFO_VEHICLES_AVAILABLE_PATTERN"), mDepot.m_freeVehicles, mDepot.m_totalVehicles);
        mTotalVehicles[1] = "\n";
        mTotalVehicles[2] = string.Format(Locale.Get("GUI_INFO_MAINTENANCE_CAPACITY_PATTERN"), mDepot.m_capacity);
        this.m_numberLabel.text = string.Concat(mTotalVehicles);
    }

    private void Update()
    {
        if (this.m_depot != null)
        {
            if (this.m_depot.m_objectID != 0)
            {
                this.Refresh();
            }
            else
            {
                // An object ID of zero is treated as the depot being gone, so the panel closes
                // instead of refreshing.
                this.OnClose();
                return;
            }
        }
    }

    private void OnEnable()
    {
        if (this.m_depot != null)
        {
            if (this.m_depot.m_objectID != 0)
            {
                this.Refresh();
            }
            else
            {
                this.OnClose();
                return;
            }
        }
    }

    private void OnDisable()
    {
        return;
    }

    private void OnEditName()
    {
        InfoTool component = this.m_toolsController.GetComponent<InfoTool>();
        // Builds the dialog's comma-separated option string; commas in the title, current name and
        // name history are replaced with '<' so they do not split the options. The name is limited
        // to 16 characters and the dialog calls OnNameOK back.
        string[] str = new string[8];
        str[0] = "ok=OnNameOK,allow-empty,title-parameter=";
        str[1] = this.m_tempDepot.GetName().Replace(',', '<');
        str[2] = ",title=editnamepattern,max-length=";
        str[3] = 16.ToString();
        str[4] = ",input=";
        str[5] = (this.m_tempDepot.m_name == null ? string.Empty : this.m_tempDepot.m_name.Replace(',', '<'));
        str[6] = ",history=";
        str[7] = component.GetNameHistory().Replace(',', '<');
        this.m_inputDialog.CreateInstance(base.gameObject, string.Concat(str));
    }

    private void OnNameOK(string name)
    {
        InfoTool component = this.m_toolsController.GetComponent<InfoTool>();
        component.AddToNameHistory(name);
        // The copy is renamed at once so the title shows the new name before the queued action is
        // applied to the live depot.
        this.m_tempDepot.m_name = name;
        this.m_titleLabel.text = this.m_tempDepot.GetName();
        this.m_gameState.m_actionManager.AddAction(new SetNameAction(this.m_depot, -1, this.m_depot.m_number, name, this.m_player));
        // The line bar is refreshed only while it is shown.
        if (this.m_infoTool.m_lineBar.gameObject.active)
        {
            this.m_infoTool.m_lineBar.Refresh();
        }
    }

    private void OnBuyVehicles()
    {
        // No shop is opened for a depot whose object ID is already zero.
        if (this.m_depot.m_objectID == 0)
        {
            return;
        }
        this.m_shopDialogPrefab.CreateInstance(this.m_depot, null);
    }

    /// <summary>
    /// Message handler for vehicle changes; it refreshes only while a depot is bound.
    /// </summary>
    private void OnVehiclesModified()
    {
        if (this.m_depot != null)
        {
            this.Refresh();
        }
    }

    private void OnClose()
    {
        // Clearing the references makes Update skip its work for the rest of the frame, until
        // Destroy takes effect.
        this.m_tempDepot = null;
        this.m_depot = null;
        UnityEngine.Object.Destroy(base.gameObject);
    }
}
