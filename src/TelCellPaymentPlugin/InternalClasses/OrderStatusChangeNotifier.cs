/*
 * Queues a TelCell Cancel request when an order carrying a TelCell payment is cancelled on this
 * terminal. The constructor seeds a list with the ids of orders already in Deleted status. The
 * before-delete handler and the OrderChanged pipeline both add ids to that shared list, so a
 * deleted order passes the pipeline at most once. On a terminal with no points of sale, only the
 * before-delete subscription is made. Subscriptions sit on a stack and Dispose releases them in
 * reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;
using System.Reactive;
using System.Reactive.Linq;
using Brarovo.Front.Api.TelCellPaymentPlugin.PaymentClass;
using Brarovo.Front.Api.TelCellPayment;

namespace Brarovo.Front.Api.TelCellPaymentPlugin.InternalClasses
{
    internal sealed class OrderStatusChangeNotifier : IDisposable
    {
        private readonly IHostTerminal terminal;

        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public OrderStatusChangeNotifier()
        {
            terminal = PluginContext.Operations.GetHostTerminal();

            var orders = PluginContext.Operations.GetOrders();
            // Orders already deleted at startup are listed here so that later change notifications
            // for them are not taken as new cancellations.
            var deletedAndStornedOrderIds = orders.Where(o => o.Status == OrderStatus.Deleted).Select(o => o.Id).ToList();

            subscriptions.Push(PluginContext.Notifications.SubscribeOnBeforeDeleteOrder(
                (o, p) =>
                {
                    // Adding the id here filters out the later Deleted-status notification for
                    // this order, so a deletion that comes through this callback never reaches
                    // OnOrderStorned.
                    deletedAndStornedOrderIds.Add(o.Id);
                    OnOrderDeleting(o);
                }));
            var posIds = PluginContext.Operations.GetHostTerminalPointsOfSale().Select(i => i.Id).ToArray();
            // With no points of sale the constructor returns early, so the OrderChanged
            // subscription below is never made.
            if (posIds.Length == 0)
            {
                PluginContext.Log.Info("It's not cash terminal, orders will not be closed on this terminal.");
                return;
            }

            // на текущем терминале отменен заказ
            subscriptions.Push(PluginContext.Notifications.OrderChanged
                                                 .Select(e => e.Entity)
                                                 .Where(o => o.Status == OrderStatus.Deleted && !deletedAndStornedOrderIds.Contains(o.Id))
                                                 .Do(o =>
                                                 {
                                                     // The id is recorded before the terminal check. A
                                                     // deletion made on another terminal is therefore
                                                     // remembered as well and not checked again on later
                                                     // changes.
                                                     deletedAndStornedOrderIds.Add(o.Id);
                                                 })
                                                 .Where(IsStornedOnCurrentTerminal)
                                                 .Subscribe(OnOrderStorned));
        }

        /// <summary>
        /// Проверяет, был ли заказ последний раз изменен на текущем терминале.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <returns>Пловоначальный делегата, проверяющего, был ли заказ последний раз изменен на текущем терминале.</returns>
        private bool IsSavedOnCurrentTerminal(IOrder order)
        {
            var lastChangedTerminal = PluginContext.Operations.GetLastChangedOrderTerminal(order);
            // Compares the host terminal taken in the constructor with the terminal that last
            // changed the order.
            return terminal.Equals(lastChangedTerminal);
        }

        /// <summary>
        /// Проверяет, был ли заказ отменен последний раз на текущем терминале (можно использовать только для отмененных заказов).
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <returns>Пловоначальный делегата, проверяющего, был ли заказ отменен последний раз на текущем терминале.</returns>
        private bool IsStornedOnCurrentTerminal(IOrder order)
        {
            // Returns false when every item has a DeletionMethod set. This is also the case for an
            // order with no items, because All is true on an empty sequence.
            if (order.Items.All(i => i.DeletionMethod != null))
            {
                return false;
            }
            return IsSavedOnCurrentTerminal(order);
        }

        /// <summary>
        /// Уничтожает подписки.
        /// </summary>
        public void Dispose()
        {
            // Popping from the stack disposes the OrderChanged subscription, when one exists,
            // before the before-delete subscription.
            while (subscriptions.Any())
            {
                var subscription = subscriptions.Pop();
                // A RemotingException is swallowed so that the remaining subscriptions are still
                // disposed.
                try
                {
                    subscription.Dispose();
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                }
            }
        }

        /// <summary>
        /// Обработчик отмены заказа.
        /// </summary>
        /// <param name="order">Заказ.</param>
        private void OnOrderStorned(IOrder order)
        {
            // Matches on the payment type Id. Any queues a single Cancel request even when the
            // order has several TelCell payments.
            if(order.Payments.Any(x => x.Type.Id == TelCellPaymentPlugin.PaymentType.Id))
            {
                PluginContext.Log.Warn($"Storned order {order.Id} contain TelCell payment.");
                PluginHelpers.DBQueue.AddInQueue(order.Id, EnumTelCellSending.Cancel, EnumTelCellSendingState.New);
            }
        }

        /// <summary>
        /// Событие удаления заказа
        /// </summary>
        /// <param name="order">Заказ.</param>
        private void OnOrderDeleting(IOrder order)
        {
            return;
        }
    }
}
