namespace EcoUpdater.Common.Enums
{
    /// <summary>
    /// States of the transmission indicator; each state shares its value with the name of the
    /// colour it is shown in (Tsw: transmitting, Ras: receiving).
    /// </summary>
    public enum TransmissionStatesEnum
    {
        Sending,
        SendingIdle,
        Receiving,
        ReceivingIdle,

        TswSet_RasSet = Sending,
        TswSet_RasNotSet = SendingIdle,
        TswNotSet_RasSet = Receiving,
        TswNotSet_RasNotSet = ReceivingIdle
    }
}
