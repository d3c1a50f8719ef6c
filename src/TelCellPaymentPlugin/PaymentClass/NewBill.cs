/*
 * Builds and signs the parameters for a new TelCell bill. The constructor fills the fields from
 * the order data and the shop settings. It Base64-encodes the description, builds IssuerId from
 * the order id, the invoice and the current local time, and sets CheckSum to CreateMD5 of the shop
 * key followed by selected field values in a fixed order. A bill without a buyer carries an
 * absolute ValidTime, while a bill with a buyer carries ValidDays "1" and the buyer is included in
 * the checksum. ToClientQrPaymentString and ToString write the same stored fields as JSON-like
 * text or as URL query text, so a field changed after construction leaves CheckSum stale.
 */
using System;
using System.Web;
using Brarovo.Front.Api.TelCellPaymentPlugin.Helpers;
using System.Globalization;

namespace Brarovo.Front.Api.TelCellPaymentPlugin.PaymentClass
{
    public class NewBill
    {
        /// <summary>
        /// Идентификатор счета
        /// </summary>
        public string BillIssuer { get; set; }

        /// <summary>
        /// Валюта
        /// 51 - драмы
        /// 53 - доллары
        /// 54 - евро
        /// </summary>
        public string Currency { get; set; }

        /// <summary>
        /// Сумма к оплате
        /// </summary>
        public string Sum { get; set; }

        /// <summary>
        /// Подпись счета
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Номер заказа в системе ресто
        /// </summary>
        public string IssuerId { get; set; }

        /// <summary>
        /// Время окончания актуальности счета в формате yyyyMMddHHmnsec(альтернативный способ)
        /// </summary>
        public string ValidTime { get; set; }

        /// <summary>
        /// Контрольная сумма
        /// </summary>
        public string CheckSum { get; set; }

        /// <summary>
        /// Время окончания актуальности счета (в днях, прибавиться к текущей дате)
        /// </summary>
        public string ValidDays { get; set; }

        /// <summary>
        /// Покупатель
        /// </summary>
        public string Buyer { get; set; }

        /// <summary>
        /// Номер счета
        /// </summary>
        public string Invoice { get; set; }

        /// <summary>
        /// Текущая дата
        /// </summary>
        public string CurrentTime { get; set; }

        /// <summary>
        /// Дополнительные конструкторы
        /// </summary>
        public NewBill()
        {
        }
        
        /// <summary>
        ///     Дополнительные конструкторы
        /// </summary>
        public NewBill(Guid orderId, decimal sum, string description, DateTime validTime, string invoice, string currency = "51", string buyer = null) : this()
        {
            // Logs the raw inputs before any field is set.
            PluginHelpers.Debug(PluginContext.Log, "NewBill.ctor :: BillIssuer : " + Properties.Settings.Default.ShopId + " \\ Currency : " + currency + " \\ Sum : " + sum.ToString(new CultureInfo("hy")) + " \\ Description : " + description + " \\ " + $"IssuerId : {orderId}-{validTime:yyyyMMddHHmmss} \\ " + $"ValidTime : {validTime:yyyyMMddHHmmss} \\ " + "IssuerId : " + invoice);
            // Captured once, to the second, as 14 digits. Two bills built for the same order and
            // invoice within the same second get the same IssuerId.
            this.CurrentTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            this.Buyer = buyer;
            this.Invoice = invoice;
            this.BillIssuer = Properties.Settings.Default.ShopId;
            this.Currency = currency;
            // The "hy" culture decides the decimal separator. The same culture is used in the log
            // above, so the logged sum matches the one that is signed.
            this.Sum = sum.ToString(new CultureInfo("hy"));
            // The encoded form is the one that is both signed and sent.
            this.Description = description.Base64Encode();
            // When a buyer is given, the validTime argument is ignored and ValidTime stays null.
            if (string.IsNullOrEmpty(Buyer))
            {
                this.ValidTime = validTime.ToString("yyyyMMddHHmmss");
            }
            else
            {
                this.ValidDays = "1";
            }

            // IssuerId is built from the order id, the invoice and CurrentTime, and its encoded
            // form is what goes into the checksum and the output strings.
            this.IssuerId = $"{orderId}-{this.Invoice}-{this.CurrentTime}".Base64Encode();
            PluginHelpers.Debug(PluginContext.Log, $"NewBill.ctor :: IssuerId tester : {orderId}-{this.Invoice}-{this.CurrentTime} =  {this.IssuerId}");

            var headerString = string.Empty;

            if (string.IsNullOrEmpty(Buyer))
            {
                // The values are joined without separators, so changing their order or set changes
                // the checksum.
                headerString = Properties.Settings.Default.ShopKey + this.BillIssuer + this.Currency +
                               this.Sum + this.Description + this.ValidTime + this.IssuerId;
            }
            else
            {
                // In this case Buyer sits between BillIssuer and Currency, and ValidDays takes the
                // place of ValidTime.
                headerString = Properties.Settings.Default.ShopKey + this.BillIssuer + this.Buyer + this.Currency +
                               this.Sum + this.Description + this.ValidDays + this.IssuerId;

            }

            CheckSum = headerString.CreateMD5();
            // Logs the signed text without the shop key by skipping its length. The ?? guard keeps
            // this consistent with a null key, which contributes nothing to the concatenation.
            PluginHelpers.Debug(PluginContext.Log, "NewBill.ctor :: " + headerString.Substring((Properties.Settings.Default.ShopKey ?? string.Empty).Length));
            // Unlike the other log lines, this one is written at Info level.
            PluginContext.Log.Info("NewBill.ctor :: " + this.CheckSum);
        }

        /// <summary>
        /// Генерация строки в формате JSON для отправки запроса на QrCode сервер
        /// </summary>
        /// <returns></returns>
        public string ToClientQrPaymentString()
        {
            // JSON text built by hand. The bill issuer, description and issuer id are URL-encoded,
            // so Base64 characters such as '+', '/' and '=' become percent escapes. Other values
            // are inserted as they are, and "buyer" is written even when it is empty. The choice
            // between valid_time and valid_days follows the same Buyer test as the constructor.
            return "{" +
                   Environment.NewLine +
                   String.Concat("\"bill:issuer\":\"", HttpUtility.UrlEncode(this.BillIssuer), "\",", Environment.NewLine) +
                   String.Concat("\"description\":\"", HttpUtility.UrlEncode(this.Description), "\",", Environment.NewLine) +
                   String.Concat("\"buyer\":\"", this.Buyer, "\",", Environment.NewLine) +
                   String.Concat("\"issuer_id\":\"", HttpUtility.UrlEncode(this.IssuerId), "\",", Environment.NewLine) +
                   String.Concat("\"sum\":\"", this.Sum, "\",", Environment.NewLine) +
                   String.Concat("\"currency\":\"", this.Currency, "\",", Environment.NewLine) +
                   (string.IsNullOrEmpty(this.Buyer)
                       ? String.Concat("\"valid_time\":\"", this.ValidTime, "\",", Environment.NewLine)
                       : String.Concat("\"valid_days\":\"", this.ValidDays, "\",", Environment.NewLine)) +
                   String.Concat("\"checksum\":\"", this.CheckSum, "\"", Environment.NewLine) +
                   "}";
        }

        /// <summary>
        /// Генерация строки в виде URL параметров для отправки запроса на QrCode сервер
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string billString = string.Empty;
            if (string.IsNullOrEmpty(Buyer))
            {
                // With no buyer, the query carries valid_time and leaves out the buyer key.
                billString =
                "description=" + HttpUtility.UrlEncode(this.Description) + "&" +
                "sum=" + this.Sum + "&" +
                "currency=" + this.Currency + "&" +
                "issuer_id=" + HttpUtility.UrlEncode(this.IssuerId) + "&" +
                "valid_time=" + this.ValidTime + "&" +
                "bill:issuer=" + HttpUtility.UrlEncode(this.BillIssuer) + "&" +
                "checksum=" + this.CheckSum;
            } else
            {
                // With a buyer, the query carries valid_days and the buyer value, which is
                // inserted without URL encoding.
                billString =
                "description=" + HttpUtility.UrlEncode(this.Description) + "&" +
                "sum=" + this.Sum + "&" +
                "currency=" + this.Currency + "&" +
                "issuer_id=" + HttpUtility.UrlEncode(this.IssuerId) + "&" +
                "valid_days=" + this.ValidDays + "&" +
                "bill:issuer=" + HttpUtility.UrlEncode(this.BillIssuer) + "&" +
                "buyer=" + this.Buyer + "&" +
                "checksum=" + this.CheckSum;
            }

            // The full query, including the checksum, is logged before it is returned.
            PluginHelpers.Debug(PluginContext.Log, billString);
            return billString;
        }
    }
}
