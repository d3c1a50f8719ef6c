using Brarovo.Front.Api.TelCellPayment;
using System;

namespace Brarovo.Front.Api.TelCellPaymentPlugin
{
    /// <summary> Класс для действий с очередью. </summary>
    public sealed class QueueClass
    {
        /// <summary> Id заказа </summary>
        public Guid OrderId { get; set; }

        /// <summary> Строка запроса. </summary>
        public string RequestString { get; set; }

        /// <summary> Состояние запроса. </summary>
        public EnumTelCellSendingState State { get; set; }

        /// <summary> Время истечения. </summary>
        public DateTime TimeOut { get; set; }
    }
}
