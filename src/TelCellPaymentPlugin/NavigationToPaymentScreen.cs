using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;
using System;
using System.Runtime.Remoting;
using Brarovo.Front.Api.TelCellPaymentPlugin.Helpers;
using Brarovo.Front.Api.TelCellPaymentPlugin.PaymentClass;
using System.Threading;

namespace Brarovo.Front.Api.TelCellPaymentPlugin
{
    /// <summary>
    /// Класс-расширение для перехвата выхода на страницу оплаты
    /// </summary>
    internal class NavigationToPaymentScreen : IDisposable
    {
        private readonly IDisposable subscription;
        TelCellUploader uploader;

        /// <summary>
        /// Создает и инициализирует подписки.
        /// </summary>
        /// <param name="uploader">Обработчик очереди запросов</param>
        public NavigationToPaymentScreen(TelCellUploader uploader)
        {
            subscription = PluginContext.Notifications.SubscribeOnNavigatingToPaymentScreen(PaymentScreen);
            this.uploader = uploader;
        }

        /// <summary>
        /// Ждем оплаты заказа клиентом
        /// 
        /// N раз (количество попыток), с интервалом в N секунд (задержка между запросами)
        /// запрашиваем статус оплаты счёта.
        /// На время опроса обработка очереди приостанавливается.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="pos"></param>
        /// <param name="operationService"></param>
        private void PaymentScreen(IOrder order, IPointOfSale pos, IOperationService operationService, IViewManager vm)
        {
            vm.ChangeProgressBarMessage("Check pay to this order");

            if (PluginHelpers.Config.RestaurantMode)
            { // стоп таймер (если он включен)
                ObservableEventsHelpers.TimerBlockerPublish(true);
                PluginContext.Log.Debug("NavigationToPaymentScreen.PaymentScreen :: sendingQueueTimer :: Timer paused.");
               
            }
            //останавливаем обработку очереди
            PluginContext.Log.Debug("NavigationToPaymentScreen.PaymentScreen :: Paused TelCellUploader.GetPaymentStatusQueue");

            int c = 0;
            bool paid = false;
            var qc = new QrCodeDataClass   // запрос получения статуса счета заказа
            {
                OrderId = order.Id,
                RequestBillString = new GetPaymentStatus(order.Id, string.Empty).ToStringBillCheque()
            };
            if (!PluginHelpers.DBQueue.FindOrderInQueue(order.Id)) // если заказ не ждёт отправки
            {
                for (; c < PluginHelpers.Config.NumberOfAttempts; c++)
                {
                    var resPayingBill = this.uploader.GetPaymentBillStatusResponse(qc, EnumTelCellSending.Bill); //узнаём статус

                    if (resPayingBill != null && resPayingBill.Context?.Status == EnumTelCellState.PAID) //если чек на оплату прошел полностью, выходим из запросов
                    {
                        paid = true;
                        break;
                    }
                    Thread.Sleep(TimeSpan.FromSeconds(PluginHelpers.Config.TimeoutBetweenAttemptsSec));
                }
            }
            //если заказ ждёт отправки - опрашиваем состояние счёта по заказу
            while (!paid && c < PluginHelpers.Config.NumberOfAttempts)
            {
                // Проверяем, оплатили ли чек
                var res = this.uploader.GetPaymentBillStatusResponse(qc, EnumTelCellSending.Bill);

                if (res != null && res.Context?.Status == EnumTelCellState.PAID) //если чек на оплату прошел полностью, выходим из запросов
                {
                    break;
                }
                Thread.Sleep(TimeSpan.FromSeconds(PluginHelpers.Config.TimeoutBetweenAttemptsSec));
                c++;
            }

            if (PluginHelpers.Config.RestaurantMode)
            { // запуск таймера
                ObservableEventsHelpers.TimerBlockerPublish(false);
                PluginContext.Log.Debug("NavigationToPaymentScreen.PaymentScreen :: sendingQueueTimer :: Timer started.");
            }
            //возобновляем обработку очереди
            PluginContext.Log.Debug("NavigationToPaymentScreen.PaymentScreen :: Continued TelCellUploader.GetPaymentStatusQueue");
        }


        /// <summary>
        /// Уничтожает подписки.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if(subscription != null)
                    subscription.Dispose();
            }
            catch (RemotingException)
            {
            }
        }

    }

}
