using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.TelCellPaymentPlugin.Json
{
    /// <summary>
    /// Общая структура ответа сервера TelCell в виде JSON класса
    /// </summary>
    public class TelCellResponse
    {
        /// <summary>
        /// Поле код ошибки при оказании услуги
        /// </summary>
        [JsonProperty("error_code")]
        public string ErrorCode { get; set; }

        /// <summary>
        /// Поле описание ошибки
        /// </summary>
        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }

        /// <summary>
        /// Контекст с данным по выполнению запроса
        /// </summary>
        public TelCellResponseContext Context { get; set; }

        public TelCellResponse()
        {
        }
    }

    public class TelCellResponseContext
    {
        /// <summary>
        /// Номер счёта, отправленный клиентом при создании
        /// </summary>
        [JsonProperty("invoice")]
        public string Invoice { get; set; }

        /// <summary>
        /// Статус счёта
        /// </summary>
        [JsonProperty("status", ItemConverterType = typeof(StringEnumConverter))]
        public EnumTelCellState Status { get; set; }

        /// <summary>
        /// Параметр, который описывает статус операции.
        /// Этот параметр указывает на причину, вызвавшую предыдущее состояние.
        /// </summary>
        [JsonProperty("advice")]
        public string Advice { get; set; }

        /// <summary>
        /// Сумма токена в единицах валюты.
        /// </summary>
        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("buyer")]
        public string Buyer { get; set; }

        /// <summary>
        /// Описание счёта
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Номер выставленного счета в Kassa.am
        /// </summary>
        [JsonProperty("issuer_id")]
        public string IssuerId { get; set; }

        /// <summary>
        /// Номер выставленного счета покупателю в Kassa.am
        /// </summary>
        [JsonProperty("buyer_id")]
        public string BuyerId { get; set; }

        /// <summary>
        /// Дата выставления счета
        /// </summary>
        [JsonProperty("issue_time")]
        public DateTime IssueTime { get; set; }

        /// <summary>
        /// Дата, до которой надо оплатить выставленный счет.
        /// </summary>
        [JsonProperty("valid_time")]
        public DateTime ValidTime { get; set; }

        [JsonProperty("received_time")]
        public DateTime? ReceivedTime { get; set; }

        [JsonProperty("paid_time")]
        public DateTime? PaidTime { get; set; }

        /// <summary>
        /// Сумма списанная с карты покупателя, часть из нее должна быть пущена на оплату счета,
        /// остальное должно вернуться на карту. Например, комиссия.
        /// </summary>
        [JsonProperty("paid_sum")]
        public decimal PaidSum { get; set; }

        /// <summary>
        /// Сумма, списанная со счета-корзинки магазина. Главная цель которого возвращать средства.
        /// </summary>
        [JsonProperty("paid_total")]
        public decimal PaidTotal { get; set; }

        /// <summary>
        /// Комиссия списанная со счета покупателя.
        /// </summary>
        [JsonProperty("paid_com")]
        public decimal PaidCom { get; set; }

        /// <summary>
        /// Контрольная сумма для проверки kassa.am, что ответ пришел от честной системы
        /// </summary>
        [JsonProperty("checksum")]
        public string Checksum { get; set; }

        /// <summary>
        /// Контрольная сумма для проверки kassa.am, что ответ пришел от честной системы
        /// (при выводе детальной информации о токене этим полем можно пренебречь)
        /// </summary>
        [JsonProperty("checksum2")]
        public string Checksum2 { get; set; }
    }
}
