using System;
using Brarovo.Front.Api.TelCellPaymentPlugin.Helpers;

namespace Brarovo.Front.Api.TelCellPaymentPlugin.PaymentClass
{
    public class GetPaymentStatus
    {
        /// <summary>
        /// Номер счёта
        /// </summary>
        string Invoice { get; }

        /// <summary>
        /// Номер заказа в системе ресто
        /// </summary>
        string IssuerId { get; }

        /// <summary>
        /// Проверочная сумма
        /// </summary>
        string CheckSum { get; }

        /// <summary>
        /// Идентификатор покупателя
        /// </summary>
        string BuyerId { get; }

        /// <summary>
        /// Доп. поля для заполнения в JSON
        /// </summary>
        /// <param name="issuerId">Идентификатор заказа в системе ресто</param>
        /// <param name="currentTime">Текущее время</param>
        /// <param name="invoice">Номер счёта</param>
        /// <param name="buyerId">Номер покупателя</param>
        public GetPaymentStatus(Guid issuerId, string currentTime, string invoice = "", string buyerId = "")
        {
            this.IssuerId = $"{issuerId}-{invoice}-{currentTime}".Base64Encode();
            var key = Properties.Settings.Default.ShopKey + Properties.Settings.Default.ShopId + this.IssuerId;
            this.BuyerId = buyerId;
            this.Invoice = invoice;
            this.CheckSum = key.CreateMD5();
            PluginHelpers.Debug(PluginContext.Log, $"GetPaymentStatus :: {Properties.Settings.Default.ShopId}{this.IssuerId}");
            PluginHelpers.Debug(PluginContext.Log, $"GetPaymentStatus :: {this.CheckSum}");
        }

        /// <summary>
        /// Формирование JSON строки для получения статуса счёта
        /// </summary>
        /// <returns>JSON строка</returns>
        public string ToStringBillCheque()
        {
            return "{" +
                   "\"check_bill:issuer\":\"" +
                   Properties.Settings.Default.ShopId + "\"," +
                   "\"issuer_id\":\"" +
                   this.IssuerId + "\"," +
                   "\"invoice\":\"" +
                   "\"," +
                   "\"checksum\":\"" +
                   this.CheckSum  + "\"" +
                   "}";
        }

        public string ToStringClearBill()
        {
            return "{" +
                   "\"clear_bill:issuer\":\"" +
                   Properties.Settings.Default.ShopId + "\"," +
                   "\"issuer_id\":\"" +
                   this.IssuerId + "\"," +
                   "\"invoice\":\"" +
                   "\"," +
                   "\"checksum\":\"" +
                   this.CheckSum  + "\"" +
                   "}";
        }

        /// <summary>
        /// Формирование JSON строки для отмены счёта
        /// </summary>
        /// <returns>JSON строка</returns>
        internal string ToStringCancelBill()
        {
            return "{" +
                   "\"cancel_bill:issuer\":\"" +
                   Properties.Settings.Default.ShopId + "\"," +
                   "\"issuer_id\":\"" +
                   this.IssuerId + "\"," +
                   "\"invoice\":\"" +
                   "\"," +
                   "\"checksum\":\"" +
                   this.CheckSum  + "\"" +
                   "}";
        }
    }
}
