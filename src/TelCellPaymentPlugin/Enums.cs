using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TelCellPaymentPlugin
{
    /// <summary> Какой запрос отправить по счету </summary>
    public enum EnumTelCellSending
    {
        Bill,
        Reject,
        Cancel,
        PayByClientQr
    }

    /// <summary> Итог окна оплаты или возврата </summary>
    public enum ReturnStatus
    {
        Success,
        Failed
    }

    /// <summary> Тип значения в ответе сервиса </summary>
    public enum EnumTelCellResponseSettingsType
    {
        String,
        Enum,
        Decimal,
        DateTime
    }

    /// <summary> Состояние счета в сервисе; 1-4 - отмена завершена </summary>
    public enum EnumTelCellState
    {
        [EnumMember(Value = "NEW")] NEW = 0,
        [EnumMember(Value = "REJECTED")] REJECTED = 1,
        [EnumMember(Value = "EXPIRED")] EXPIRED = 2,
        [EnumMember(Value = "CANCELLED")] CANCELLED = 3,
        [EnumMember(Value = "FAILED")] FAILED = 4,
        [EnumMember(Value = "PAID")] PAID,
        [EnumMember(Value = "PAYWAIT")] PAYWAIT,
        [EnumMember(Value = "TIMEOUT")] TIMEOUT,
        [EnumMember(Value = "CANCELLED FOR REPEAT")] CANCELLED_FOR_REPEAT
    }
}
