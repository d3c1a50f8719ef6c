/*
 * WPF window that shows a TelCell QR code and polls the bill status until a final state, an error,
 * a retry limit or the window closing. The constructors set ReturnStatus to Failed, create the
 * cancellation token and, in the extended form, store the uploader, the QR data and the action,
 * and subscribe to status-message updates. When the content is rendered, the window optionally
 * draws the QR code and starts initialize on a thread-pool task. Each round, initialize asks the
 * uploader for the bill state, sets ReturnStatus, shows or hides the close button through the
 * dispatcher, and finally closes the window. Closing cancels the token and disposes the
 * subscriptions, which ends the loop at its next check.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reactive.Disposables;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using QRCoder;
using Brarovo.Front.Api.TelCellPayment;
using Brarovo.Front.Api.TelCellPaymentPlugin.Helpers;
using Brarovo.Front.Api.TelCellPaymentPlugin.Json;

namespace Brarovo.Front.Api.TelCellPaymentPlugin
{
    public partial class PaymentWindow
    {
        private TelCellUploader uploader;
        /// <summary>
        /// Holds the message subscription so that closing the window can dispose it.
        /// </summary>
        private readonly CompositeDisposable subscriptions;

        /// <summary>
        /// Перменная для отмены
        /// </summary>
        private CancellationTokenSource _ct;

        /// <summary>
        /// Токен отмены операции
        /// </summary>
        private CancellationToken token;

        /// <summary>
        /// QR
        /// </summary>
        private QrCodeDataClass qrCode;

        /// <summary>
        /// Статус возврата с кнопки
        /// </summary>
        public ReturnStatus ReturnStatus;

        /// <summary>
        /// Действие
        /// </summary>
        private EnumTelCellSending action;

        public PaymentWindow()
        {
            PluginHelpers.Debug(PluginContext.Log, "PaymentWindow.ctor :: started");
            // Must run before btnClose is touched, because the XAML controls are created here.
            InitializeComponent();
            btnClose.Content = "Отмена";
            subscriptions = new CompositeDisposable();
            // The token is taken once. Only Window_OnClosing cancels it, and initialize reads it.
            _ct = new CancellationTokenSource();
            // расчётный токен операции
            token = _ct.Token;
            // Stays Failed unless a PAID state is received.
            this.ReturnStatus = ReturnStatus.Failed;
            PluginHelpers.Debug(PluginContext.Log, "PaymentWindow.ctor :: finished");
            action = EnumTelCellSending.Bill;
        }

        /// <summary>
        /// Only this constructor sets qrCode and uploader, which Window_ContentRendered and
        /// initialize dereference. The action given here replaces the Bill default set by this().
        /// </summary>
        public PaymentWindow(QrCodeDataClass qrCode, TelCellUploader uploader, EnumTelCellSending action) : this()
        {
            PluginHelpers.Debug(PluginContext.Log, "PaymentWindow.ctor_ext1 :: started");
            this.uploader = uploader;
            this.qrCode = qrCode;

            subscriptions.Add(ObservableEventsHelpers.DisplayNotifyChanged.Subscribe(DisplayNotifyChangedSubscribe));
            PluginHelpers.Debug(PluginContext.Log, "PaymentWindow.ctor_ext1 :: finished");
            this.action = action;
        }

        /// <summary>
        /// Подписка на изменения сообщения показываемого на экране
        /// </summary>
        /// <param name="str">сообщение</param>
        private void DisplayNotifyChangedSubscribe(string str)
        {
            // Messages may be published from the polling task, so the text is set on the UI
            // thread. The null check covers a text block that does not exist yet.
            LocalInvoke(() =>
            {
                if (tblStatusMessage == null)
                {
                    return;
                }

                tblStatusMessage.Text = str;
            });
        }

        /// <summary>
        /// Конвертирование из Bitmap в BitmapImage
        /// </summary>
        /// <param name="src">Bitmap изображение</param>
        /// <returns>BitmapImage</returns>
        private BitmapImage Convert(Bitmap src)
        {
            MemoryStream ms = new MemoryStream();
            // Save leaves the stream position at the end, so the Seek below is needed before the
            // image reads from it. The stream is not disposed because the image takes its data
            // from it.
            src.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            ms.Seek(0, SeekOrigin.Begin);
            image.StreamSource = ms;
            image.EndInit();
            return image;
        }

        /// <summary>
        /// Загрузка окна
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            PluginHelpers.Debug(PluginContext.Log, "PaymentWindow.ContentRendered :: started");
            // The QR code is drawn only when the setting allows it and the bill has no buyer.
            // GetGraphic(3) draws each module 3 pixels wide, and ECC level Q sets the error
            // correction.
            if (Properties.Settings.Default.ShowQrOnFront && string.IsNullOrEmpty(qrCode.BillData.Buyer))
            {
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                QRCode qrCodeGraphic = new QRCode(qrGenerator.CreateQrCode(qrCode.QrCode, QRCodeGenerator.ECCLevel.Q));
                qrCodeImage.Source = Convert(qrCodeGraphic.GetGraphic(3));
            }
            // Polling runs off the UI thread so that its Thread.Sleep calls do not freeze the
            // window.
            Task.Run(() => this.initialize());
            PluginHelpers.Debug(PluginContext.Log, "PaymentWindow.ContentRendered :: finished");
        }

        /// <summary>
        /// Вызов метода типа Invoke в основной поток
        /// </summary>
        /// <param name="action"></param>
        private void LocalInvoke(Action action)
        {
            // Once the dispatcher is shutting down, calls are dropped. InvokeAsync is not awaited,
            // so the UI updates are only queued.
            if(this.Dispatcher.HasShutdownStarted) return;
            this.Dispatcher?.InvokeAsync(action);
        }

        /// <summary>
        /// Управление отображением кнопкой
        /// </summary>
        /// <param name="status">состояние</param>
        private void btnCloseStatus(bool status)
        {
            // скрывающаяся/показывающаяся кнопка и обработчик
            LocalInvoke(() =>
            {
                PluginHelpers.Debug(PluginContext.Log, $"btnCloseStatus {status}");
                // при true показываем
                if (status)
                {
                    btnClose.Visibility = Visibility.Visible;
                    return;
                }

                // при false прячем
                btnClose.Visibility = Visibility.Hidden;
            });
        }

        /// <summary>
        /// Главный метод формы
        /// Запуск ожидания получения ответа о состоянии здесь
        /// </summary>
        private void initialize()
        {
            PluginHelpers.Debug(PluginContext.Log, "PaymentWindow.initialize :: started");
            // The button is shown before the first reply, so the window can be closed while the
            // request is outstanding.
            this.btnCloseStatus(true);
            ObservableEventsHelpers.DisplayNotifyPublish?.Invoke(Front.Api.TelCellPaymentPlugin.Resources.Language.GetPaymentBillStatusResponse_SendRequestToHost);
            bool isFinished = false;
            int attempt = 0;
            // Закрытие окна отменяет опрос
            while (!token.IsCancellationRequested)
            {
                // A null response changes nothing, and polling continues with the same action.
                var telCellResponse = uploader.GetPaymentBillStatusResponse(qrCode, action);

                // если ответ не null, то проверяем статус
                if(telCellResponse != null)
                {
                    // если в ответе есть контекст, то прячем кнопку и проверяем статус
                    if(telCellResponse.Context != null)
                    {
                        btnCloseStatus(false);
                        // Any state not listed below leaves isFinished false, so polling
                        // continues.
                        switch (telCellResponse?.Context.Status)
                        {
                            // окно ожидания оплаты
                            case EnumTelCellState.NEW:
                                action = EnumTelCellSending.Bill;
                                break;

                            // пришла оплата
                            case EnumTelCellState.PAID:
                                this.ReturnStatus = ReturnStatus.Success;
                                isFinished = true;
                                break;

                            // во всех остальных случаях оплата неуспешна
                            case EnumTelCellState.REJECTED:
                            case EnumTelCellState.EXPIRED:
                            case EnumTelCellState.CANCELLED:
                            case EnumTelCellState.CANCELLED_FOR_REPEAT:
                                this.ReturnStatus = ReturnStatus.Failed;
                                isFinished = true;
                                break;
                        }
                    } else
                    {
                        // если не контекст, а в ответе код ошибки, то по коду решаем, закрывать ли окно
                        switch (telCellResponse.ErrorCode)
                        {
                            // These two error codes keep polling with the Bill action. Any other
                            // code ends the loop, leaving ReturnStatus as it was.
                            case "E0009":
                            case "E0007":
                                action = EnumTelCellSending.Bill;
                                break;
                            default:
                                isFinished = true;
                                break;
                        }
                        btnCloseStatus(true);

                    }
                } 

                // The check comes before the increment, so the loop stops after at most 42
                // requests. The 41 waits of 5 s between them add about 205 s.
                if (isFinished || attempt > 40)
                {
                    break;
                }
                attempt++;
                // The 5 s wait is split so that the status message is published again halfway
                // through. The token is not checked during the sleeps, so a cancel can take up to
                // 5 s plus a request to take effect.
                Thread.Sleep(2500);
                ObservableEventsHelpers.DisplayNotifyPublish?.Invoke(Front.Api.TelCellPaymentPlugin.Resources.Language.GetPaymentBillStatusResponse_SendRequestToHost);
                Thread.Sleep(2500);
            }

            this.btnCloseStatus(true);
            // The window is closed through the dispatcher, because this code runs on the polling
            // task.
            this.LocalInvoke(this.Close);
            PluginHelpers.Debug(PluginContext.Log, "PaymentWindow.initialize :: finished");
        }

        /// <summary>
        /// Закрытие окна
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_OnClosing(object sender, CancelEventArgs e)
        {
            PluginHelpers.Debug(PluginContext.Log, "PaymentWindow.OnClosing :: started");
            // Cancelling stops the polling loop at its next check of the token.
            _ct.Cancel();
            subscriptions?.Dispose();
            PluginHelpers.Debug(PluginContext.Log, "PaymentWindow.OnClosing :: finished");
        }

        /// <summary>
        /// Обработчик кнопки скрыть
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            PluginHelpers.Debug(PluginContext.Log, "PaymentWindow.btnClose :: started");
            // Closing goes through LocalInvoke, which skips the call if dispatcher shutdown has
            // started. Window_OnClosing then cancels the polling.
            LocalInvoke(this.Close);
            PluginHelpers.Debug(PluginContext.Log, "PaymentWindow.btnClose :: finished");
        }
    }
}
