/*
 * Checks the strings the plug-in builds for invoices and status calls, the parsing of the
 * service's plain-text answers, and the invoice data an order keeps. Invoice strings are split
 * back into ordered key/value pairs. Each checksum is rebuilt here as an MD5 hex of the configured
 * key, the shop id and the invoice fields in a fixed order, so a change in field order or encoding
 * fails the test. The order test generates an invoice twice, to see the iteration and issuer id
 * change, and then deletes the stored data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.TelCellPaymentPlugin;
using Brarovo.Front.Api.TelCellPaymentPlugin.InternalClasses;
using Brarovo.Front.Api.TelCellPaymentPlugin.PaymentClass;
using Newtonsoft.Json;
using Xunit;

namespace TelCellPaymentPlugin.Tests
{
    /// <summary>The invoice and status requests, the parsing of the service's answers, and the invoice data of an order.</summary>
    [Collection("host")]
    public class InvoiceRequestTests
    {
        /// <summary>
        /// Reading TestHost.Host builds the shared host, with its temp folder, payment type and
        /// loaded helpers, before any test runs; the "host" collection keeps classes that share
        /// this static state from running in parallel.
        /// </summary>
        public InvoiceRequestTests() => _ = TestHost.Host;

        /// <summary>
        /// Splits on '&amp;' and then on the first '=' only, so base64 values ending in '=' stay
        /// whole; only values are URL-decoded, and order and duplicates are kept. A part with no
        /// '=' has no p[1] and throws.
        /// </summary>
        private static List<KeyValuePair<string, string>> QueryPairs(string query) =>
            query.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                .Select(p => new KeyValuePair<string, string>(p[0], HttpUtility.UrlDecode(p[1]))).ToList();

        /// <summary>
        /// UTF-8 bytes to base64, the encoding expected for descriptions and issuer ids.
        /// </summary>
        private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void PrintedAndBuyersInvoicesCarryTheirChecksums()
        {
            Guid orderId = Guid.NewGuid();
            // The issuer id is the base64 of order id, iteration and CurrentTime joined by '-'.
            var printed = new NewBill(orderId, 1500m, "Anna", new DateTime(2026, 12, 18, 12, 30, 0), "1");
            Assert.Equal(Base64($"{orderId}-1-{printed.CurrentTime}"), printed.IssuerId);

            var pairs = QueryPairs(printed.ToString());
            // The printed form is a query string whose keys come in exactly this order, with the
            // checksum last.
            Assert.Equal(new[] { "description", "sum", "currency", "issuer_id", "valid_time", "bill:issuer", "checksum" }, pairs.Select(p => p.Key));
            var values = pairs.ToDictionary(p => p.Key, p => p.Value);
            Assert.Equal(Base64("Anna"), values["description"]);
            Assert.Equal(printed.IssuerId, values["issuer_id"]);
            Assert.Equal("20261218123000", values["valid_time"]);
            // No separators; the sum 1500m appears as "1500" and the valid time as fourteen
            // digits, year to second.
            Assert.Equal(TestHost.Md5("key-1" + "shop-1" + "51" + "1500" + Base64("Anna") + "20261218123000" + printed.IssuerId), values["checksum"]);
            // Without a buyer the JSON form carries the valid time its checksum was made with.
            var printedJson = JsonConvert.DeserializeObject<Dictionary<string, string>>(printed.ToClientQrPaymentString());
            Assert.Equal("20261218123000", printedJson["valid_time"]);
            Assert.False(printedJson.ContainsKey("valid_days"));

            // With a buyer, the valid time passed in is not used: the JSON carries valid_days "1"
            // and no valid_time.
            var forBuyer = new NewBill(orderId, 1500m, "Anna", DateTime.Now, "2", "51", "37499000000");
            var json = JsonConvert.DeserializeObject<Dictionary<string, string>>(forBuyer.ToClientQrPaymentString());
            // The operation key comes first in the JSON.
            Assert.Equal("bill:issuer", json.Keys.First());
            Assert.Equal("37499000000", json["buyer"]);
            Assert.Equal("1", json["valid_days"]);
            // The JSON holds the issuer id URL-encoded, so it is decoded first; base64 '+', '/'
            // and '=' would otherwise differ.
            Assert.Equal(forBuyer.IssuerId, HttpUtility.UrlDecode(json["issuer_id"]));
            // The buyer goes right after the shop id, and the day count takes the place of the
            // valid time.
            Assert.Equal(TestHost.Md5("key-1" + "shop-1" + "37499000000" + "51" + "1500" + Base64("Anna") + "1" + forBuyer.IssuerId), json["checksum"]);
            Assert.DoesNotContain("valid_time", forBuyer.ToString());
        }

        [Fact]
        public void StatusRequestsShareOneIssuerIdAndChecksum()
        {
            Guid orderId = Guid.NewGuid();
            // Built from order id, time text and iteration "3"; the issuer id follows the same
            // pattern as an invoice's.
            var status = new GetPaymentStatus(orderId, "20261218120000", "3");
            var requests = new[] { status.ToStringBillCheque(), status.ToStringClearBill(), status.ToStringCancelBill() }
                .Select(JsonConvert.DeserializeObject<Dictionary<string, string>>).ToList();

            // The three requests differ only in their first key, which names the operation; each
            // first value is the shop id.
            Assert.Equal(new[] { "check_bill:issuer", "clear_bill:issuer", "cancel_bill:issuer" }, requests.Select(r => r.Keys.First()));
            string issuerId = Base64($"{orderId}-3-20261218120000");
            foreach (var request in requests)
            {
                Assert.Equal("shop-1", request.Values.First());
                Assert.Equal(issuerId, request["issuer_id"]);
                // A status checksum covers only key, shop id and issuer id, unlike an invoice's.
                Assert.Equal(TestHost.Md5("key-1" + "shop-1" + issuerId), request["checksum"]);
            }
        }

        [Fact]
        public void AnswersAreParsedIntoContextOrErrorCode()
        {
            // One key=value per line; empty values and values containing '+', '/' or '=' must
            // survive parsing.
            string answer = string.Join("\n",
                "invoice=7", "status=CANCELLED FOR REPEAT", "advice=", "sum=1500.50", "currency=51", "buyer=37499000000",
                "description=QW5uYQ==", "issuer_id=abc+/=", "buyer_id=", "issue_time=2026-12-18 10:00:00 (Asia/Yerevan)",
                "valid_time=2026-12-18 11:00:00 (Asia/Yerevan)", "received_time=", "paid_time=2026-12-18 10:05:07 (Asia/Yerevan)",
                "paid_date=", "paid_sum=+1500.50", "paid_value=", "paid_total=+1510.50", "paid_com=+10.00", "checksum=c1", "checksum2=c2");
            var response = TelCellResponseSettings.GetResponse(answer);

            // A good answer gives an empty error code rather than null.
            Assert.Equal(string.Empty, response.ErrorCode);
            var context = response.Context;
            Assert.Equal(EnumTelCellState.CANCELLED_FOR_REPEAT, context.Status);
            Assert.Equal(1500.50m, context.Sum);
            // Leading '+' signs on paid amounts still parse as decimals.
            Assert.Equal(1500.50m, context.PaidSum);
            Assert.Equal(1510.50m, context.PaidTotal);
            Assert.Equal(10m, context.PaidCom);
            // The issuer id is kept raw, without URL decoding.
            Assert.Equal("abc+/=", context.IssuerId);
            // The time-zone suffix in parentheses is dropped and the time parsed as given; an
            // empty received_time gives null.
            Assert.Equal(new DateTime(2026, 12, 18, 10, 5, 7), context.PaidTime);
            Assert.Equal(new DateTime(2026, 12, 18, 11, 0, 0), context.ValidTime);
            Assert.Null(context.ReceivedTime);
            // Checksum takes the first checksum line, not checksum2.
            Assert.Equal("c1", context.Checksum);
            Assert.Equal("CANCELLED FOR REPEAT", PluginHelpers.GetEnumMemberValue(context.Status));

            // An answer of the form code:text is split at the colon into error code and
            // description, with no context.
            var error = TelCellResponseSettings.GetResponse("E0007:Invoice not found");
            Assert.Equal("E0007", error.ErrorCode);
            Assert.Equal("Invoice not found", error.ErrorDescription);
            Assert.Null(error.Context);
        }

        [Fact]
        public void GeneratedInvoiceIsStoredInTheOrder()
        {
            var order = TestHost.Host.AddOrder(41, 2500m, OrderStatus.Bill, "Anna");

            // With -1 the invoice takes the order's 2500 as its sum, as ResultSum and BillData.Sum
            // show.
            string qr = order.GenerateQrData(-1);

            QrCodeDataClass data = order.ExistsTelCellDataToOrder();
            Assert.Equal(qr, data.QrCode);
            Assert.Equal(2500m, data.ResultSum);
            Assert.Equal("2500", data.BillData.Sum);
            // The first generation for an order is iteration 1.
            Assert.Equal(1, data.Iteration);
            Assert.Equal(order.Id, data.OrderId);
            Assert.Equal(41, data.OrderNumber);
            Assert.False(data.IsClientQr);
            // Valid for the invoice lifetime in minutes (30), whatever the queue timeout in seconds.
            Assert.InRange(data.ExpiriedDate.Value, DateTime.Now.AddMinutes(29), DateTime.Now.AddMinutes(30));
            // The printed QR's issuer id is the one all three stored status requests carry, so
            // check, clear and cancel address that invoice.
            string qrIssuer = QueryPairs(qr).Single(p => p.Key == "issuer_id").Value;
            foreach (string request in new[] { data.RequestBillString, data.RequestClearString, data.RequestCancelString })
                Assert.Equal(qrIssuer, JsonConvert.DeserializeObject<Dictionary<string, string>>(request)["issuer_id"]);

            // A second generation, with sum, buyer and client flag, raises the iteration to 2;
            // since the iteration is part of the issuer id, the id changes.
            order.GenerateQrData(900m, "37499000000", true);
            QrCodeDataClass next = order.ExistsTelCellDataToOrder();
            Assert.Equal(2, next.Iteration);
            Assert.True(next.IsClientQr);
            Assert.Equal("37499000000", next.BillData.Buyer);
            Assert.Equal(900m, next.ResultSum);
            Assert.NotEqual(data.BillData.IssuerId, next.BillData.IssuerId);

            // Deleting returns null and leaves no data on the order.
            Assert.Null(order.DeleteTelCellDataFromOrder());
            Assert.Null(order.ExistsTelCellDataToOrder());
        }
    }
}
