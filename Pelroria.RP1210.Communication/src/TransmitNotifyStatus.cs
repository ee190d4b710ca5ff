/*
 * Short-backed flag passed to SendMessage as notifyStatusOnTx.
 */
namespace Pelroria.RP1210.Communication
{
    public enum TransmitNotifyStatus : short
    {
        NoNotify = 0,
        Notify = 1
    }
}
