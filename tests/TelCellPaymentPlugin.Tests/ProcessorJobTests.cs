/*
 * Calls the payment processor that the plug-in hands to the host in the way the host would,
 * against the in-memory host and the running invoice service. Paid orders come from
 * TestHost.PaidOrder. The refund and cancel tests pass the order's stored invoice data, serialized
 * as JSON, in the context's RollbackData, where PaySilently also puts it. Results are read back by
 * asking the service for the invoice's state and by looking at what the order still holds.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.InMemoryHost;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.TelCellPaymentPlugin;
using Brarovo.Front.Api.TelCellPaymentPlugin.Helpers;
using Newtonsoft.Json;
using Xunit;
using Plugin = Brarovo.Front.Api.TelCellPaymentPlugin.TelCellPaymentPlugin;

namespace TelCellPaymentPlugin.Tests
{
    /// <summary>What the host calls on the registered processor.</summary>
    [Collection("host")]
    public class ProcessorJobTests
    {
        /// <summary>
        /// Reading Service starts the listener; the processor itself is reached through the shared
        /// plug-in.
        /// </summary>
        public ProcessorJobTests() => _ = TestHost.Service;

        /// <summary>
        /// Read by reflection from a non-public property of the one shared plug-in, so every test
        /// uses the same instance.
        /// </summary>
        private static TelCellPaymentProcessor Processor => TestHost.Processor;

        /// <summary>
        /// The plug-in's own payment type, passed as the payment type in every call.
        /// </summary>
        private static Guid WalletTypeId => Plugin.PaymentType.Id;

        [Fact]
        public void CollectDataRefusesASecondWalletPaymentAndMarksThePaymentNotSilent()
        {
            Order order = TestHost.Host.AddOrder(201, 500m);
            var context = new PaymentDataContext();

            // On an order without a wallet payment the call succeeds and writes CustomData JSON
            // with SilentPay false.
            Processor.CollectData(order.Id, WalletTypeId, null, new ReceiptPrinter(), new ViewManager(), context);
            Assert.False(JsonConvert.DeserializeObject<PaymentAdditionalData>(context.CustomData).SilentPay);

            // Once the order holds a payment of this type, a second call throws with the payment
            // system's name in its message.
            order.PaymentList.Add(new PaymentItem { Type = Plugin.PaymentType, Sum = 500m });
            var refused = Assert.Throws<PaymentActionFailedException>(() =>
                Processor.CollectData(order.Id, WalletTypeId, null, new ReceiptPrinter(), new ViewManager(), new PaymentDataContext()));
            Assert.Contains(PluginHelpers.PaymentSystemName, refused.Message);
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("{\"SilentPay\":false}", false)]
        [InlineData("{\"SilentPay\":true}", true)]
        public void SilentPaymentOnlyWhenCustomDataSaysSo(string customData, bool silent)
        {
            // Null CustomData and SilentPay false both give false; sum and order id play no part
            // here.
            Assert.Equal(silent, Processor.CanPaySilently(1m, Guid.NewGuid(), WalletTypeId, new PaymentDataContext { CustomData = customData }));
        }

        [Fact]
        public void PaySilentlyMovesTheInvoiceDataToRollbackData()
        {
            Order order = TestHost.PaidOrder(202, 700m);
            QrCodeDataClass data = order.ExistsTelCellDataToOrder();
            var context = new PaymentDataContext();

            // Afterwards RollbackData holds the invoice data with the same issuer id, and the
            // order no longer holds it.
            Processor.PaySilently(700m, order, null, Guid.NewGuid(), null, null, new ReceiptPrinter(), context);

            Assert.Equal(data.BillData.IssuerId, JsonConvert.DeserializeObject<QrCodeDataClass>(context.RollbackData).BillData.IssuerId);
            Assert.Null(order.ExistsTelCellDataToOrder());
        }

        [Fact]
        public void RefundCancelsThePaidInvoiceAndClearsTheOrder()
        {
            Order order = TestHost.PaidOrder(203, 800m);
            QrCodeDataClass data = order.ExistsTelCellDataToOrder();
            var context = new PaymentDataContext { RollbackData = JsonConvert.SerializeObject(data) };

            // Unlike the emergency cancels below, a refund also removes the invoice data from the
            // order.
            Processor.ReturnPayment(800m, order.Id, WalletTypeId, Guid.NewGuid(), null, null, new ReceiptPrinter(), new ViewManager(), context);

            Assert.Equal(EnumTelCellState.CANCELLED, TestHost.StateAtService(data));
            Assert.Null(order.ExistsTelCellDataToOrder());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not json")]
        [InlineData("null")]
        public void RefundWithoutReadableRollbackDataFailsBeforeAnyRequest(string rollbackData)
        {
            // Null, text that is not JSON, and "null", which deserializes to no object, must all
            // throw.
            Order order = TestHost.Host.AddOrder(204, 100m);
            var messages = new List<string>();
            // Disposing the subscription at the end of the using block stops collecting messages
            // from later calls.
            using (ObservableEventsHelpers.DisplayNotifyChanged.Subscribe(messages.Add))
            {
                Assert.Throws<PaymentActionFailedException>(() => Processor.ReturnPayment(100m, order.Id, WalletTypeId, Guid.NewGuid(), null, null,
                    new ReceiptPrinter(), new ViewManager(), new PaymentDataContext { RollbackData = rollbackData }));
            }
            // No display message was published, such as the waiting message the uploader sends.
            Assert.Empty(messages);
        }

        [Fact]
        public void EmergencyCancelCancelsTheInvoiceAndKeepsTheOrdersData()
        {
            Order silent = TestHost.PaidOrder(205, 900m);
            QrCodeDataClass silentData = silent.ExistsTelCellDataToOrder();
            // The silent cancel cancels at the service but leaves the order's invoice data in
            // place.
            Processor.EmergencyCancelPaymentSilently(900m, silent.Id, WalletTypeId, Guid.NewGuid(), null, null, new ReceiptPrinter(),
                new PaymentDataContext { RollbackData = JsonConvert.SerializeObject(silentData) });
            Assert.Equal(EnumTelCellState.CANCELLED, TestHost.StateAtService(silentData));
            Assert.NotNull(silent.ExistsTelCellDataToOrder());

            Order withUi = TestHost.PaidOrder(206, 950m);
            QrCodeDataClass data = withUi.ExistsTelCellDataToOrder();
            var viewManager = new ViewManager();
            // With a view manager, the service state text also shows up among the progress
            // messages.
            Processor.EmergencyCancelPayment(950m, withUi.Id, WalletTypeId, Guid.NewGuid(), null, null, new ReceiptPrinter(), viewManager,
                new PaymentDataContext { RollbackData = JsonConvert.SerializeObject(data) });
            Assert.Equal(EnumTelCellState.CANCELLED, TestHost.StateAtService(data));
            Assert.Contains("CANCELLED", viewManager.ProgressMessages);
            Assert.NotNull(withUi.ExistsTelCellDataToOrder());
        }
    }
}
