namespace Jallevex.ExtendPort.Data.BPMWebService
{
    /// <summary>Raised when an asynchronous Set_InAndOutData call completes.</summary>
    public delegate void Set_InAndOutDataCompletedEventHandler(object sender, Set_InAndOutDataCompletedEventArgs e);
}
