namespace Brarovo.Front.Api.TelCellPaymentPlugin
{
    public enum EnumTelCellSendingState
    {
        /// <summary>
        /// Новый,в очереди
        /// </summary>
        New,

        /// <summary>
        /// Получен телцеллом, ожидайте обновления статуса. 
        /// </summary>
        Recieved,

        /// <summary>
        /// Успешно обработан.
        /// </summary>
        Finished,

        /// <summary>
        /// Полуручный режим.
        /// когда заказ за приделами ресторана
        /// </summary>
        NewManual
    }
}
