namespace Jallevex.ExtendPort.Data.QuariTro
{
    /// <summary>
    /// The kind of a BriteLin top-up as its log (2274825, ReChargeType) and the recharge table
    /// (jzPowerHouseWaterElecReCharge) keep it; the note schemes' NoteType uses the same codes
    /// (1 electricity, see CommonWeb.getPowerNoteSQL).
    /// </summary>
    public enum PowerLogType
    {
        Elec = 1,
        water = 2
    }
}
