/*
 * Checks the uploader's status requests against the invoice service on the loopback address: a
 * paid invoice, an invoice the service does not know, an empty request, and an address where
 * nothing answers. Each result is either an empty error code with a parsed context or an error
 * code with no context.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.TelCellPaymentPlugin;
using Brarovo.Front.Api.TelCellPaymentPlugin.Helpers;
using Brarovo.Front.Api.TelCellPaymentPlugin.Properties;
using Xunit;

namespace TelCellPaymentPlugin.Tests
{
    /// <summary>The uploader's rules against the running invoice service stand-in.</summary>
    [Collection("host")]
    public class UploaderTests
    {
        /// <summary>
        /// Reading Service starts the listener before any request is sent.
        /// </summary>
        public UploaderTests() => _ = TestHost.Service;

        [Fact]
        public void StatusOfAPaidInvoiceCarriesThePaidSum()
        {
            // PaidOrder generates a printed invoice and has the guest bring it to PAID at the
            // service.
            QrCodeDataClass data = TestHost.PaidOrder(51, 3200m).ExistsTelCellDataToOrder();

            var response = new TelCellUploader().GetPaymentBillStatusResponse(data, EnumTelCellSending.Bill);

            Assert.Equal(string.Empty, response.ErrorCode);
            Assert.Equal(EnumTelCellState.PAID, response.Context.Status);
            Assert.Equal(3200m, response.Context.PaidSum);
            // The answer's issuer id matches the one stored on the order.
            Assert.Equal(data.BillData.IssuerId, response.Context.IssuerId);
        }

        [Fact]
        public void UnknownInvoiceAnswersE0007AndPublishesTheWaitingMessage()
        {
            // The invoice is generated but never sent to the service, so its status is E0007.
            var order = TestHost.Host.AddOrder(52, 100m, OrderStatus.Bill);
            order.GenerateQrData(-1);
            var messages = new List<string>();
            using (ObservableEventsHelpers.DisplayNotifyChanged.Subscribe(messages.Add))
            {
                var response = new TelCellUploader().GetPaymentBillStatusResponse(order.ExistsTelCellDataToOrder(), EnumTelCellSending.Bill);

                Assert.Equal("E0007", response.ErrorCode);
                Assert.Null(response.Context);
            }
            // The uploader publishes this waiting message on DisplayNotifyChanged for that answer.
            Assert.Contains("Ожидание оплаченного счета в системе...", messages);

            // An empty request string still gets the service's answer.
            var empty = new TelCellUploader().GetPaymentBillStatusResponse(new QrCodeDataClass { RequestBillString = "" }, EnumTelCellSending.Bill);
            // The service answers E0001 to an empty request.
            Assert.Equal("E0001", empty.ErrorCode);
        }

        [Fact]
        public void ServiceThatDoesNotAnswerGivesAnErrorCodeAndNoContext()
        {
            var order = TestHost.Host.AddOrder(53, 100m, OrderStatus.Bill);
            order.GenerateQrData(-1);
            // The address is read when the uploader is constructed, so it is changed only around
            // the constructor and restored in finally, leaving the shared setting intact for other
            // tests.
            string address = Settings.Default.TelCellServiceUrl;
            TelCellUploader uploader;
            try
            {
                Settings.Default["TelCellServiceUrl"] = "http://127.0.0.1:9/invoices";
                uploader = new TelCellUploader();
            }
            finally
            {
                Settings.Default["TelCellServiceUrl"] = address;
            }

            var response = uploader.GetPaymentBillStatusResponse(order.ExistsTelCellDataToOrder(), EnumTelCellSending.Bill);

            // Any non-empty error code is accepted here.
            Assert.False(string.IsNullOrEmpty(response.ErrorCode));
            Assert.Null(response.Context);
        }
    }
}
