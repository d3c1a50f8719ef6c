using System;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.InMemoryHost;
using Brarovo.Front.Api.TelCellPaymentPlugin;
using Newtonsoft.Json;
using Xunit;
using Plugin = Brarovo.Front.Api.TelCellPaymentPlugin.TelCellPaymentPlugin;

namespace TelCellPaymentPlugin.Tests
{
    /// <summary>The plug-in's handlers of the host's notifications and its timer pass.</summary>
    [Collection("host")]
    public class HandlerJobTests
    {
        /// <summary>
        /// Reads TestHost.Service and discards the value, so that property has been evaluated
        /// before each test body runs.
        /// </summary>
        public HandlerJobTests() => _ = TestHost.Service;

        /// <summary>
        /// Moves the invoice's expiry a minute into the past and stores the edited data again as
        /// JSON under the order's only external-data key; Single throws when the order has no key
        /// or more than one, so call this only on an order that already has invoice data.
        /// </summary>
        private static void Expire(Order order)
        {
            QrCodeDataClass data = order.ExistsTelCellDataToOrder();
            data.ExpiriedDate = DateTime.Now.AddMinutes(-1);
            order.ExternalData[order.ExternalData.Keys.Single()] = JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Raises the bill-printing notification for the order and casts the handler's result to
        /// BillCheque, so the test fails with an invalid cast if anything else comes back.
        /// </summary>
        private static BillCheque PrintBill(Order order) => (BillCheque)TestHost.Handle("BillChequePrintingSubscribe", order.Id);

        [Fact]
        public void BillCarriesTheInvoiceQrAndReusesItWhileValid()
        {
            Order order = TestHost.Host.AddOrder(301, 1200m, OrderStatus.Bill);

            XElement footer = PrintBill(order).AfterFooter;

            QrCodeDataClass data = order.ExistsTelCellDataToOrder();
            XElement qrcode = footer.Element("qrcode");
            Assert.Equal("center", footer.Name.LocalName);
            Assert.StartsWith("Отсканируйте QR-код для оплаты", footer.Value);
            Assert.Equal("normal", qrcode.Attribute("size").Value);
            Assert.Equal("medium", qrcode.Attribute("correction").Value);
            Assert.Equal(data.QrCode, qrcode.Value);
            Assert.Equal(1200m, data.ResultSum);
            Assert.NotNull(footer.Element("np"));

            // A second print of the same order, with the invoice still valid, must carry the very
            // QR stored by the first one.
            Assert.Equal(data.QrCode, PrintBill(order).AfterFooter.Element("qrcode").Value);
        }

        [Fact]
        public void ExpiredInvoiceIsRejectedAndTheBillGetsANewQr()
        {
            Order order = TestHost.OrderWithBuyersInvoice(302, 1300m);
            QrCodeDataClass old = order.ExistsTelCellDataToOrder();
            // The expiry is moved into the past only in the order's own data; the print is
            // expected to reject the old invoice at the service and issue one whose iteration is
            // one higher, with a QR that differs from the old one.
            Expire(order);

            XElement footer = PrintBill(order).AfterFooter;

            QrCodeDataClass renewed = order.ExistsTelCellDataToOrder();
            Assert.Equal(EnumTelCellState.REJECTED, TestHost.StateAtService(old));
            Assert.Equal(old.Iteration + 1, renewed.Iteration);
            Assert.Equal(renewed.QrCode, footer.Element("qrcode").Value);
            Assert.NotEqual(old.QrCode, renewed.QrCode);
            Assert.Contains(footer.Elements("center"), e => e.Value == "Прежний QR-код не действителен, используйте этот.");
        }

        [Fact]
        public void CancelledBillRejectsTheInvoiceOrShowsTheServicesRefusal()
        {
            Order order = TestHost.OrderWithBuyersInvoice(303, 1400m);
            QrCodeDataClass data = order.ExistsTelCellDataToOrder();
            TestHost.Handle("OrderBillCancelledSubscribe", ((IOrder)order, (Brarovo.Front.Api.Data.Security.IUser)new User("Cashier")));
            Assert.Equal(EnumTelCellState.REJECTED, TestHost.StateAtService(data));
            // Cancelling the bill both rejects the invoice at the service and removes its data
            // from the order.
            Assert.Null(order.ExistsTelCellDataToOrder());

            // A printed QR that no guest scanned is unknown to the service: it refuses with E0007.
            Order unknown = TestHost.Host.AddOrder(304, 1500m, OrderStatus.Bill);
            unknown.GenerateQrData(-1);
            TestHost.Handle("OrderBillCancelledSubscribe", ((IOrder)unknown, (Brarovo.Front.Api.Data.Security.IUser)new User("Cashier")));
            // The service's refusal reaches the host as an error message carrying its code, and
            // the invoice data is then left on the order.
            Assert.Contains(TestHost.Host.ErrorMessages, m => m.StartsWith("Error message from host") && m.Contains("E0007"));
            Assert.NotNull(unknown.ExistsTelCellDataToOrder());
        }

        [Fact]
        public void TimerPassSettlesOrdersInBillState()
        {
            Order paid = TestHost.PaidOrder(311, 2100m);
            Order unpaid = TestHost.OrderWithBuyersInvoice(312, 2200m);
            Order expired = TestHost.Host.AddOrder(313, 2300m, OrderStatus.Bill);
            expired.GenerateQrData(-1);
            Expire(expired);
            Order onScreen = TestHost.PaidOrder(314, 2400m);

            // Order 314 is put on the edit screen before the pass; the finally clears the screen
            // again even if the pass throws, so later tests do not find this screen on the shared
            // host.
            TestHost.Handle("ScreenChangedSubscribe", new OrderEditScreen(onScreen));
            try
            {
                TestHost.Handle("CheckOrdersInBill");
            }
            finally
            {
                TestHost.Handle("ScreenChangedSubscribe", (IScreen)null);
            }

            // The paid order gets exactly one payment: a silent prepayment of the wallet type for
            // its whole sum, 2100, and its invoice data is gone.
            PaymentItem prepay = paid.PaymentList.Single();
            Assert.Equal(2100m, prepay.Sum);
            Assert.True(prepay.IsPrepay);
            Assert.Equal(Plugin.PaymentType.Id, prepay.Type.Id);
            Assert.True(JsonConvert.DeserializeObject<PaymentAdditionalData>(prepay.CustomData).SilentPay);
            Assert.Null(paid.ExistsTelCellDataToOrder());

            // An invoice the guest has not paid yet (NEW) keeps the bill until it expires.
            Assert.Equal(OrderStatus.Bill, unpaid.Status);
            Assert.NotNull(unpaid.ExistsTelCellDataToOrder());

            // The expired invoice sends its order back from Bill to New, with a timeout warning
            // that names the order's number.
            Assert.Equal(OrderStatus.New, expired.Status);
            Assert.Contains("Заказ № 313 пречек отменен по таймауту.", TestHost.Host.WarningMessages);

            // The order being edited is left as it was, paid or not, and the cashier is told to
            // leave it.
            Assert.Equal(OrderStatus.Bill, onScreen.Status);
            Assert.Empty(onScreen.PaymentList);
            Assert.NotNull(onScreen.ExistsTelCellDataToOrder());
            Assert.Contains("Заказ № 314 находиться в редактировании. Выйдите из заказа.", TestHost.Host.ErrorMessages);
        }

        [Fact]
        public void PaymentScreenGetsAWalletPaymentForTheInvoiceSum()
        {
            Order order = TestHost.Host.AddOrder(321, 2600m, OrderStatus.Bill);
            order.GenerateQrData(2500m);
            // The invoice is for 2500 while the order totals 2600 and already holds a 100 wallet
            // payment; after navigating, Single proves there is one wallet payment, of 2500, so
            // the old one is not kept beside a new one.
            order.PaymentList.Add(new PaymentItem { Type = Plugin.PaymentType, Sum = 100m });
            Navigate(order);
            PaymentItem payment = order.PaymentList.Single();
            Assert.Equal(2500m, payment.Sum);
            Assert.False(payment.IsPrepay);
            Assert.False(JsonConvert.DeserializeObject<PaymentAdditionalData>(payment.CustomData).SilentPay);

            Order prepaid = TestHost.Host.AddOrder(322, 2600m, OrderStatus.Bill);
            prepaid.GenerateQrData(2500m);
            var prepay = new PaymentItem { Type = Plugin.PaymentType, Sum = 300m, IsPrepay = true, Status = PaymentStatus.Added };
            prepaid.PaymentList.Add(prepay);
            Navigate(prepaid);
            // A prepayment that is already added stays as the very same object, with no second
            // payment put beside it.
            Assert.Same(prepay, prepaid.PaymentList.Single());
        }

        [Fact]
        public void SetTypeChangesTheWalletPaymentOrAddsNoneToAnOrderWithNothingToPay()
        {
            var paid = new Brarovo.Front.Api.TelCellPaymentPlugin.Json.TelCellResponse { Context = new Brarovo.Front.Api.TelCellPaymentPlugin.Json.TelCellResponseContext { PaidSum = 700m } };
            Order order = TestHost.Host.AddOrder(323, 700m, OrderStatus.Bill);
            order.PaymentList.Add(new PaymentItem { Type = Plugin.PaymentType, Sum = 100m });
            // The 100 wallet payment ends at 700, the paid sum of the response.
            TelCellExtensions.SetType(TestHost.Host, null, order, paid);
            Assert.Equal(700m, order.PaymentList.Single().Sum);

            Order settled = TestHost.Host.AddOrder(324, 0m, OrderStatus.Bill);
            // An order whose sum is 0 gets no payment at all; its only external-data key
            // afterwards is TelCellRollBack.
            TelCellExtensions.SetType(TestHost.Host, null, settled, paid);
            Assert.Empty(settled.PaymentList);
            Assert.Equal("TelCellRollBack", settled.ExternalData.Keys.Single());
        }

        /// <summary>
        /// Raises the payment-screen notification with the host as the operation service, a fresh
        /// view manager, and no point of sale or operation context.
        /// </summary>
        private static void Navigate(Order order) =>
            TestHost.Handle("NavigatingToPaymentScreenSubscribe",
                ((IOrder)order, (Brarovo.Front.Api.Data.Organization.IPointOfSale)null, (Brarovo.Front.Api.IOperationService)TestHost.Host,
                    (Brarovo.Front.Api.UI.IViewManager)new ViewManager(), (Brarovo.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext)null));

        [Fact]
        public void ClosedOrderLosesItsInvoiceData()
        {
            Order order = TestHost.Host.AddOrder(331, 100m, OrderStatus.Bill);
            order.GenerateQrData(-1);
            // The order is closed before the handler runs, so the test checks that closing alone
            // removes the invoice data.
            order.Status = OrderStatus.Closed;

            TestHost.Handle("OnOrderClosed", order);

            Assert.Null(order.ExistsTelCellDataToOrder());
        }
    }
}
