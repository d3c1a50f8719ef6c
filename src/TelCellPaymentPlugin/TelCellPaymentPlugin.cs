/*
 * Adds a TelCell payment method to the front host. The constructor registers a payment processor
 * and subscribes to host notifications, and all of these subscriptions are held in one
 * CompositeDisposable that Dispose releases. When bill cheques are enabled, each printed bill gets
 * a QR code for its order. A 30-second timer then polls the service for orders in Bill status: a
 * reported payment becomes a silent prepayment, and a failure or timeout becomes a bill
 * cancellation. Per-order QR data kept through TelCellExtensions links these paths: it is read
 * when printing, polling and entering the payment screen, and it is deleted after a payment, a
 * failure, a successful bill reject or an order close. The timer pauses while TimerBlockerChanged
 * reports a block, each pass stops it while it runs, and the poll skips the order currently on
 * screen. If no WPF Application exists, a private STA UI thread is started, and Dispose shuts it
 * down later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.TelCellPayment;
using Brarovo.Front.Api.TelCellPaymentPlugin.Helpers;
using Brarovo.Front.Api.TelCellPaymentPlugin.Json;
using Brarovo.Front.Api.TelCellPaymentPlugin.Properties;
using Brarovo.Front.Api.TelCellPaymentPlugin.Resources;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.TelCellPaymentPlugin
{
    [PluginLicenseModuleId(21050018)]
    public sealed class TelCellPaymentPlugin : IFrontPlugin
    {
        /// <summary>
        /// Exists only when BillChequeEnable is set, which is why every access uses ?.; each poll
        /// pass stops it on entry and restarts it on exit.
        /// </summary>
        public Timer sendingQueueTimer;

        /// <summary>
        /// Finds the host payment type bound to this plugin: the last External-kind type whose
        /// payment system key equals PluginHelpers.PaymentSystemKey, or null when none matches. It
        /// is looked up again on every read rather than cached.
        /// </summary>
        public static IPaymentType PaymentType
        {
            get
            {
                return
                    PluginContext.Operations.GetPaymentTypes().LastOrDefault(
                        paymentType =>
                            paymentType.Kind == PaymentTypeKind.External &&
                            PluginContext.Operations.GetPaymentSystemKey(paymentType) ==
                            PluginHelpers.PaymentSystemKey);
            }
        }

        /// <summary>
        /// Holds the TimerBlockerChanged subscription, the uploader, the payment system
        /// registration and every notification subscription, so one Dispose call releases them all;
        /// it stays null only if the collection initializer itself throws.
        /// </summary>
        private readonly CompositeDisposable subscriptions;

        /// <summary>
        /// One uploader is shared by the payment processor and by this class for status and reject
        /// requests, and it is disposed through subscriptions.
        /// </summary>
        private TelCellUploader uploader;
        private TelCellPaymentProcessor telCellPaymentProcessor { get; set; }
        /// <summary>
        /// Serialises poll passes so two timer callbacks cannot run CheckOrdersInBill at the same
        /// time.
        /// </summary>
        private readonly object senderLock = new object();
        /// <summary>
        /// Stored as a boxed object because C# does not allow volatile on a Guid field; ActivityId
        /// boxes on write and unboxes on read, and Guid.Empty means no order is on screen.
        /// </summary>
        private volatile object _activityId = Guid.Empty;
        /// <summary>
        /// Set from the TimerBlockerChanged stream and read on the timer thread at the end of each
        /// pass to decide whether the timer is restarted.
        /// </summary>
        private volatile bool paymentPaused;
        /// <summary>
        /// Static, so it records for the whole process whether this plugin created the WPF
        /// Application; Dispose shuts the dispatcher down only in that case.
        /// </summary>
        private static bool uiDispatcherStarted;

        /// <summary>
        /// Written by the screen notification and read by the poll thread, which compares each
        /// order's Id against it.
        /// </summary>
        private Guid ActivityId
        {
            get => (Guid) _activityId;
            set => _activityId = value;
        }

        /// <summary>
        /// Order matters: storage and the uploader are set up before any subscription can fire. A
        /// LicenseRestrictionException or PaymentSystemRegistrationException returns before the UI
        /// dispatcher starts, and subscriptions added before the throw stay in subscriptions for
        /// Dispose to release.
        /// </summary>
        public TelCellPaymentPlugin()
        {
            // These ServicePointManager settings are process-wide, so they apply to every
            // ServicePointManager-based request in the host, not only to TelCell calls.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            PluginContext.Log.Info($@"TLS 1.2 SecurityProtocol enabled.");

            PluginContext.Log.Info("Running queue");

            TelCellExtensions.InitializeStorage();

            uploader = new TelCellUploader();
            telCellPaymentProcessor = new TelCellPaymentProcessor(uploader);

            try
            {
                // Adding the uploader here ties its disposal to the plugin's.
                subscriptions = new CompositeDisposable
                {
                    ObservableEventsHelpers.TimerBlockerChanged.Subscribe(PauseOrResumeTimer),
                    uploader
                };
                // The returned disposable is kept so Dispose releases the registration together
                // with the notification subscriptions.
                subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(telCellPaymentProcessor, false));
                subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreenSubscribe));

                if (Settings.Default.BillChequeEnable)
                {
                    subscriptions.Add(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrintingSubscribe));
                    subscriptions.Add(PluginContext.Notifications.OrderBillCancelled.Subscribe(OrderBillCancelledSubscribe));
                }

                // Only Closed orders reach OnOrderClosed; every other order change is filtered out
                // here.
                subscriptions.Add(PluginContext.Notifications.OrderChanged
                    .Select(e => e.Entity)
                    .Where(o => o.Status == OrderStatus.Closed)
                    .Subscribe(OnOrderClosed));

                subscriptions.Add(
                    PluginContext.Notifications.ScreenChanged.Subscribe(ScreenChangedSubscribe)
                );

                // The bill-cheque subscriptions and the polling timer depend on the same setting:
                // without it no QR code is printed and no order is polled. The first tick comes 30
                // seconds after start.
                if (Settings.Default.BillChequeEnable)
                {
                    sendingQueueTimer = new Timer(GetPaymentStatusQueue, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
                }
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.Warn("Payment system '" + telCellPaymentProcessor.PaymentSystemKey + "': '" +
                                       telCellPaymentProcessor.PaymentSystemName + "' wasn't registered. Reason: " + ex.Message);
                return;
            }

            // Reached only when the registration and every subscription above succeeded.
            InitializeUiDispatcher();
        }

        /// <summary>
        /// Records which order, if any, the current screen shows. Cases are tried top to bottom and
        /// the first matching interface wins, so a screen implementing several of them gets its Id
        /// from the earliest case; any other screen resets ActivityId to Guid.Empty.
        /// </summary>
        private void ScreenChangedSubscribe(IScreen screen)
        {
            switch (screen) {
                case IOrderPayScreen payScreen: ActivityId = payScreen.Order.Id; break;
                case IOrderEditScreen orderScreen: ActivityId = orderScreen.Order.Id; break;
                case IDeliveryOrderEditScreen orderScreen: ActivityId = orderScreen.Order.Id; break;
                case IScreenWithDelivery orderScreen: ActivityId = orderScreen.Order.Id; break;
                case IScreenWithOrder orderScreen: ActivityId = orderScreen.Order.Id; break;
                default: ActivityId = Guid.Empty; break;
            }
        }

        private void OnOrderClosed(IOrder order)
        {
            // Заказ закрылся, можно удалить данные QR кода
            PluginHelpers.Debug(PluginContext.Log, $@"OnOrderClosed :: Order {order.Number} ({order.Id}) is closed.");
            TelCellExtensions.DeleteTelCellDataFromOrder(order);
        }

        /// <summary>
        /// The flag is stored before the timer is touched, so a poll pass that finishes afterwards
        /// sees it and leaves the timer stopped; resuming waits a full 30 seconds before the next
        /// tick instead of firing at once.
        /// </summary>
        private void PauseOrResumeTimer(bool paused)
        {
            paymentPaused = paused;
            if (paused)
            {
                PluginHelpers.Debug(PluginContext.Log, $@"PauseOrResumeTimer : paused");
                sendingQueueTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); // Пауза на время оплаты
            }
            else
            {
                PluginHelpers.Debug(PluginContext.Log, $@"PauseOrResumeTimer : started");
                sendingQueueTimer?.Change(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30)); // Запустить таймер
            }
        }

        /// <summary>
        /// Item1 is the order and Item2 the user who cancelled the bill. Local QR data is deleted
        /// only when the reject request returns no ErrorCode; on an error the operator sees the
        /// host's code and description, and the data stays attached to the order.
        /// </summary>
        private void OrderBillCancelledSubscribe((IOrder, IUser) obj)
        {
            var qrData = TelCellExtensions.ExistsTelCellDataToOrder(obj.Item1);
            if (qrData != null) // В заказе был чек TelCell
            {
                TelCellResponse answer = uploader.GetPaymentBillStatusResponse(qrData, EnumTelCellSending.Reject);

                if (!string.IsNullOrEmpty(answer.ErrorCode))
                {
                    PluginContext.Operations.AddErrorMessage($"Error message from host:\nCode : {answer.ErrorCode}\nDescription : {answer.ErrorDescription}"
                        , PluginHelpers.PaymentSystemName);
                }
                else
                {
                    qrData = TelCellExtensions.DeleteTelCellDataFromOrder(obj.Item1);
                    PluginHelpers.Debug(PluginContext.Log, $@"OrderBillCancelledSubscribe :: Order ${obj.Item1.Number} ({obj.Item1.Id}) canceled by '{obj.Item2.Name}'");
                }
            }
        }

        /// <summary>
        /// Runs one poll over orders in Bill status. The work is wrapped in a Task that is started
        /// and then waited on, so the calling timer thread blocks until the pass ends and
        /// senderLock stays held for the whole pass.
        /// </summary>
        private void CheckOrdersInBill()
        {
            Task task = new Task(() =>
            {
                // The Where is deferred, so Any and the foreach each apply it to the list
                // GetOrders returned here.
                IEnumerable<IOrder> activeOrders = PluginContext.Operations.GetOrders(false, false).Where(o => o.Status == OrderStatus.Bill);

                if (!activeOrders.Any()) return;

                PluginHelpers.Debug(PluginContext.Log, "CheckOrdersInBill :: started.");
                
                try
                {
                    foreach (IOrder currentOrder in activeOrders)
                    {
                        // Надо проверить заказ на активацию (находиться на экране в данный момент)
                        if (currentOrder.Id == ActivityId)
                        {
                            // An order open on screen is not touched, only reported for 45
                            // seconds; it is polled again on a later pass once ActivityId no
                            // longer matches it.
                            PluginContext.Operations.AddErrorMessage(string.Format("Заказ № {0} находиться в редактировании. Выйдите из заказа.", currentOrder.Number), PluginHelpers.PaymentSystemName, TimeSpan.FromSeconds(45));
                        }
                        else if (currentOrder.Status == OrderStatus.Bill)
                        {
                            try
                            {
                                QrCodeDataClass qrData = TelCellExtensions.ExistsTelCellDataToOrder(currentOrder);
                                // Orders with no stored QR data or no bill request string are
                                // skipped with a warning, since there is nothing to send to the
                                // service.
                                if (qrData == null || string.IsNullOrEmpty(qrData?.RequestBillString))
                                {
                                    PluginContext.Log.Warn($@"GetPaymentStatusQueue :: In order #{currentOrder.Number} ({currentOrder.Id}) hasn't data to request.");
                                    continue;
                                }

                                // Asks the service for the bill's current state; a null answer or
                                // one without Context changes nothing and leaves only the timeout
                                // check below.
                                TelCellResponse answer = uploader.GetPaymentBillStatusResponse(qrData, EnumTelCellSending.Bill);
                                if (answer?.Context != null)
                                {
                                    switch (answer?.Context.Status)
                                    {
                                        // Была оплата
                                        case EnumTelCellState.PAID:
                                            {
                                                // For PAID the amount comes from the service's
                                                // PaidSum, not the stored bill, and SilentPay=true
                                                // is stored in the item's custom data. The item is
                                                // added, then applied as a prepayment on a freshly
                                                // fetched order, and only then is the QR data
                                                // removed, so if either host call throws, the data
                                                // is kept and the order is polled again on the next
                                                // pass.
                                                IPaymentItem paymentItem = PluginContext.Operations
                                                    .AddExternalPaymentItem(answer.Context.PaidSum, false,
                                                        new ExternalPaymentItemAdditionalData { CustomData = JsonConvert.SerializeObject(new PaymentAdditionalData { SilentPay = true })}, null, PaymentType,
                                                        PluginContext.Operations.GetOrderById(qrData.OrderId), PluginHelpers.GetDefaultCredentials(PluginContext.Operations));

                                                PluginContext.Operations.ProcessPrepay(PluginHelpers.GetDefaultCredentials(PluginContext.Operations),
                                                    PluginContext.Operations.GetOrderById(currentOrder.Id), paymentItem);

                                                qrData = TelCellExtensions.DeleteTelCellDataFromOrder(currentOrder);
                                            }
                                            break;
                                        // FAILED and TIMEOUT are handled alike: the host bill is
                                        // cancelled and the QR data removed. Any other status does
                                        // nothing here.
                                        case EnumTelCellState.FAILED:
                                        case EnumTelCellState.TIMEOUT:
                                            {
                                                // Нужно отменить чек в системе
                                                PluginContext.Operations.CancelBill(PluginHelpers.GetDefaultCredentials(PluginContext.Operations), PluginContext.Operations.GetOrderById(currentOrder.Id));
                                                qrData = TelCellExtensions.DeleteTelCellDataFromOrder(currentOrder);
                                            }
                                            break;
                                    }
                                }

                                // Проверка на тайм-аут
                                if (qrData != null && qrData.ExpiriedDate != null && qrData.ExpiriedDate.Value < DateTime.Now)
                                {
                                    // Runs when QR data is still held and its expiry has passed,
                                    // for example a bill expiring at 12:00 seen by a pass at
                                    // 12:00:30. The bill is cancelled and a two-minute warning
                                    // shown, but the QR data is not removed here. After a PAID,
                                    // FAILED or TIMEOUT branch, qrData holds the delete call's
                                    // return value.
                                    PluginContext.Operations.CancelBill(PluginHelpers.GetDefaultCredentials(PluginContext.Operations), currentOrder);

                                    PluginContext.Operations.AddWarningMessage(string.Format("Заказ № {0} пречек отменен по таймауту.", currentOrder.Number), PluginHelpers.PaymentSystemName, TimeSpan.FromMinutes(2));
                                }
                            }
                            catch (EntityAlreadyInUseException ex)
                            {
                                // Reported with the same being-edited message as the ActivityId
                                // case; the loop then moves on to the next order.
                                PluginContext.Operations.AddErrorMessage(string.Format("Заказ № {0} находиться в редактировании. Выйдите из заказа.", currentOrder.Number), PluginHelpers.PaymentSystemName, TimeSpan.FromSeconds(45));
                                PluginContext.Log.Error("GetPaymentStatusQueue (EntityAlreadyInUseException):: ", ex);
                            }
                            catch (Exception ex)
                            {
                                PluginContext.Operations.AddErrorMessage(string.Format("Заказ № {0} с ошибкой.", currentOrder.Number), PluginHelpers.PaymentSystemName, TimeSpan.FromSeconds(45));
                                PluginContext.Log.Error("GetPaymentStatusQueue (Exception):: ", ex);
                            }
                        }
                    }
                }
                catch (SynchronizationLockException e)
                {
                    // The outer catches see only failures outside the per-order try, such as
                    // enumerating the orders; they end the pass, and the next timer tick starts a
                    // new one.
                    PluginContext.Log.Error("GetPaymentStatusQueue (SynchronizationLockException)", e);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("GetPaymentStatusQueue (Exception)", e);
                }

                PluginHelpers.Debug(PluginContext.Log, "CheckOrdersInBill :: completed.");
            });
            task.Start();
            task.Wait();
        }

        /// <summary>
        /// Timer callback. The timer is stopped on entry so no second callback starts while this
        /// pass runs: with a pass taking 50 seconds, the next begins 30 seconds after it ends, not
        /// after it began. It is restarted only if no pause arrived meanwhile, and after Dispose
        /// the null field turns both Change calls into no-ops.
        /// </summary>
        private void GetPaymentStatusQueue(object state)
        {
            PluginHelpers.Debug(PluginContext.Log, "GetPaymentStatusQueue :: sendingQueueTimer paused.");
            sendingQueueTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); // Пауза таймера

            // Проверка состояния счета
            lock (senderLock)
            {
                CheckOrdersInBill();
            }

            if (!paymentPaused) sendingQueueTimer?.Change(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30)); // Запустить таймер, если оплата его не остановила
            PluginHelpers.Debug(PluginContext.Log, "GetPaymentStatusQueue :: sendingQueueTimer restarted.");
        }

        /// <summary>
        /// Item1 is the order and Item3 the operation service used for every change here.
        /// Prepayments are TelCell-type items flagged IsPrepay with status Added; payPayments are
        /// all non-prepay TelCell-type items.
        /// </summary>
        private void NavigatingToPaymentScreenSubscribe((IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) obj)
        {
            try
            {
                List<IPaymentItem> prepayPayments = obj.Item1.Payments
                    ?.Where(x => x.Type.Id == PaymentType.Id && x.IsPrepay && x.Status == PaymentStatus.Added)
                    .ToList() ?? new List<IPaymentItem>();

                List<IPaymentItem> payPayments = obj.Item1.Payments
                    ?.Where(x => x.Type.Id == PaymentType.Id && !x.IsPrepay).ToList() ?? new List<IPaymentItem>();

                QrCodeDataClass qrData = TelCellExtensions.ExistsTelCellDataToOrder(obj.Item1);
                // While QR data exists and no prepayment has been made, every non-prepay TelCell
                // item is removed and one item for the bill sum is added. Entering the payment
                // screen twice therefore still leaves a single item: one stale item is deleted and
                // a new one is added for BillData.Sum.
                if (qrData != null)
                {
                    if (prepayPayments.Any()) return; // Если есть в заказе предоплаты, ничего не добавляем и не меняем

                    // Нужно обязательно удалить все это если есть
                    foreach (var paymentItem in payPayments)
                    {
                        try
                        {
                            // Each item is removed both as a regular and as an external payment
                            // item. Either call may throw, and failures are swallowed so the loop
                            // continues with the next item.
                            obj.Item3.DeletePaymentItem(paymentItem, obj.Item3.GetOrderById(obj.Item1.Id),
                                PluginHelpers.GetDefaultCredentials(obj.Item3));
                        }
                        catch
                        {
                            // ignored
                        }

                        try
                        {
                            // Нужно обязательно удалить все это если есть
                            obj.Item3.DeleteExternalPaymentItem(paymentItem, obj.Item3.GetOrderById(obj.Item1.Id),
                                PluginHelpers.GetDefaultCredentials(obj.Item3));
                        }
                        catch
                        {
                            // ignored
                        }
                    }

                    // Теперь можно добавлять как надо
                    obj.Item3.AddExternalPaymentItem(TelCellExtensions.GetDecimal(qrData.BillData.Sum), false,
                        new ExternalPaymentItemAdditionalData { CustomData = JsonConvert.SerializeObject(new PaymentAdditionalData { SilentPay = false }) },
                        null, PaymentType, obj.Item3.GetOrderById(obj.Item1.Id),
                        PluginHelpers.GetDefaultCredentials(obj.Item3));
                }
                else
                {
                    // With no QR data, the method returns early when there is no prepayment.
                    // Non-prepay TelCell items are therefore cleared only on orders that also hold
                    // a TelCell prepayment, and the prepayments themselves are kept.
                    if (!prepayPayments.Any()) return; // Нету ничего, выходим

                    // Удаляем оплаты, чек удален из заказа
                    foreach (var paymentItem in payPayments)
                    {
                        try
                        {
                            obj.Item3.DeletePaymentItem(paymentItem, obj.Item3.GetOrderById(obj.Item1.Id),
                                PluginHelpers.GetDefaultCredentials(obj.Item3));
                        }
                        catch
                        {
                            // ignored
                        }

                        try
                        {
                            // Нужно обязательно удалить все это если есть
                            obj.Item3.DeleteExternalPaymentItem(paymentItem, obj.Item3.GetOrderById(obj.Item1.Id),
                                PluginHelpers.GetDefaultCredentials(obj.Item3));
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the payment lookups before the branches, is
                // logged and not rethrown to the notification source.
                PluginContext.Log.Error("NavigatingToPaymentScreenSubscribe (Exception)", ex);
            }
        }

        /// <summary>
        /// Builds the extra cheque content for a bill; an unknown order gets an empty BillCheque.
        /// The QR payload is chosen in three ways. With no stored data a new code is generated.
        /// With unexpired data the stored QrCode is reused. With expired data a reject is sent: a
        /// new code and a notice that the old one is inactive are printed only when the reply has a
        /// Context, otherwise a retry message replaces the QR code.
        /// </summary>
        private BillCheque BillChequePrintingSubscribe(Guid orderId)
        {
            BillCheque billCheque = new BillCheque();

            IOrder order = PluginContext.Operations.TryGetOrderById(orderId);

            if (order == null)
                return billCheque;

            string topCenterText = string.Empty;
            string centerText = string.Empty;
            string qrData = string.Empty;

            // Проверка
            QrCodeDataClass telCellData = TelCellExtensions.ExistsTelCellDataToOrder(order);
            if (telCellData != null)
            {
                // Проверка таймаута
                if (telCellData.ExpiriedDate.Value < DateTime.Now)
                {
                    TelCellResponse answer = uploader.GetPaymentBillStatusResponse(telCellData, EnumTelCellSending.Reject);

                    if (answer.Context != null)
                    {
                        // Если что-то нашло, то добавляем
                        qrData = TelCellExtensions.GenerateQrData(order, -1, null, false);
                        topCenterText = Language.TelCellPaymentPlugin_BillChequePrintingSubscribe_OldQrCodeNotActive;
                    }
                    else
                    {
                        centerText = Language.TelCellPaymentPlugin_BillChequePrintingSubscribe_NewQrCantRecievedTryAgain;
                    }
                }
                else
                {
                    // Not yet expired, so the code stored for this bill is printed unchanged.
                    qrData = telCellData.QrCode;
                }
            }
            else
            {
                // Если записей не нашли, то печатаем пустой чек
                qrData = TelCellExtensions.GenerateQrData(order, -1, null, false);
            }

            // Layout: the configured message, then either the qrcode element with size and
            // correction from PluginHelpers or the retry text, then the old-code notice if there
            // is one, then an np element. Despite its name, topCenterText is appended after the QR
            // code.
            XElement message = new XElement("center", Settings.Default.TelCellMessage);
            if (string.IsNullOrEmpty(centerText))
            {
                message.Add(
                    new XElement("qrcode",
                        new XAttribute("size", PluginHelpers.GetQrSize()),
                        new XAttribute("correction", PluginHelpers.GetQrCorrection()),
                        qrData
                    )
                );
            }
            else
            {
                message.Add(
                    new XElement("center", centerText)
                );
            }

            if (!string.IsNullOrEmpty(topCenterText))
            {
                message.Add(
                    new XElement("center", topCenterText)
                );
            }

            message.Add(
                new XElement("np")
            );

            // The built content goes after the footer, while BeforeFooter gets only an empty
            // center element.
            billCheque.AfterFooter = message;

            PluginHelpers.Debug(PluginContext.Log, message.InnerXML());

            // Заполняем чек
            billCheque.BeforeFooter = new XElement("center");

            return billCheque;
        }

        /// <summary>
        /// Subscriptions, the uploader among them, are released first so no new notification starts
        /// work; then the timer is disposed.
        /// </summary>
        public void Dispose()
        {
            subscriptions?.Dispose();
            sendingQueueTimer?.Dispose();
            sendingQueueTimer = null; // Проход, который еще идет, больше не трогает таймер
            // Only the dispatcher this plug-in started is shut down, never the host's own.
            if (uiDispatcherStarted) ShutdownUiDispatcher();
        }

        /// <summary>
        /// Does nothing if a WPF Application already exists in the process. Otherwise it creates
        /// one on its own STA thread, as WPF requires, and OnExplicitShutdown keeps it running with
        /// no window open. The caller blocks on the signal until Startup fires, and the handler
        /// removes itself, so it runs once.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (System.Windows.Application.Current != null) return;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    var app = new System.Windows.Application {ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown};

                    System.Windows.StartupEventHandler startupHandler = null;

                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };

                    app.Startup += startupHandler;

                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                uiThreadStartedSignal.WaitOne();
                uiDispatcherStarted = true;
            }
        }
        /// <summary>
        /// Shuts down the dispatcher of Application.Current and joins its thread, so Dispose
        /// returns only after the UI thread has ended.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            System.Windows.Application.Current.Dispatcher.InvokeShutdown();
            System.Windows.Application.Current.Dispatcher.Thread.Join();
        }
    }
}
