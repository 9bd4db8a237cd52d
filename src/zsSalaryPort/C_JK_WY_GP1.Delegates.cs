// The completion delegate of the salary service's web reference (C_JK_WY_GP1.wyGP1Async).
namespace Jallevex.ExtendPort.Data.zsSalaryPort {
    
    public delegate void wyGP1CompletedEventHandler(object sender, wyGP1CompletedEventArgs e);
}
