/*
 * Adds a TelCell payment QR code to printed bills and queues the bill for sending. On each bill
 * print for an order that can be found, it builds a new bill string for the order's result sum. It
 * appends that string as a QR code after the cheque footer, then records the order locally and
 * queues a Bill request in state New. The constructor subscribes and Dispose releases the
 * subscription.
 */
using System;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.TelCellPaymentPlugin.PaymentClass;
using Brarovo.Front.Api.TelCellPayment;
using System.Xml.Linq;

namespace Brarovo.Front.Api.TelCellPaymentPlugin.InternalClasses
{
    /// <summary>
    /// Класс-дополнение для печати счета
    /// </summary>
    internal sealed class BillChequeExtender : IDisposable
    {
        private readonly IDisposable subscription;

        internal BillChequeExtender()
        {
            subscription = PluginContext.Notifications.SubscribeOnBillChequePrinting(this.BillChequePrinting);
        }


        /// <summary>
        /// Обработчик печати счета для оплаты через ТелЦелл баркод
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        private BillCheque BillChequePrinting(Guid orderId)
        {
            BillCheque billCheque = new BillCheque();

            // When no order has this id, an empty BillCheque is returned and nothing is stored or
            // queued.
            IOrder order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order == null)
                return billCheque;

            // The bill stays valid for 30 minutes from the moment of printing, so reprinting the
            // bill later produces a bill with a later expiry.
            string message = new NewBill(orderId,
                                         order.ResultSum,
                                         order.Waiter.Name,
                                         DateTime.Now.AddMinutes(30),
                                         "51"
                                         ).ToString();
                
            // The result is a centered block holding the configured message text, then a qrcode
            // element whose text is the bill string, then an np element.
            XElement xChequeExtenderBodyRows = new XElement("center",
                                                PluginHelpers.Config.TelCellMessage,
                                                new XElement("qrcode",
                                                      new XAttribute("size", PluginHelpers.Config.QRCodeSize),
                                                      new XAttribute("correction", PluginHelpers.Config.QRCodeCorrection),
                                                      message),
                                                new XElement("np")
                                             );

            billCheque.AfterFooter = xChequeExtenderBodyRows;
            PluginContext.Log.Debug(xChequeExtenderBodyRows.InnerXML());

            // These run on every successful print, after the cheque markup is built.
            PluginHelpers.DB.AddOrder(orderId, true);
            PluginHelpers.DBQueue.AddInQueue(orderId, EnumTelCellSending.Bill, EnumTelCellSendingState.New);
            return billCheque;
        }

        /// <summary>
        /// Уничтожает подписки.
        /// </summary>
        public void Dispose()
        {
            subscription.Dispose();
        }
    }
}
