// Stands in for the host front program itself: a plain in-memory host that lets the plug-in's code run
// (orders, payments, external data, edit sessions, messages, log, data folder). It holds no licence.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.InMemoryHost
{
    public sealed class FrontHost : IOperationService, INotificationService, IIntegrationService
    {
        private readonly object sync = new object();
        private readonly string dataFolder;
        private readonly HashSet<string> pins;
        private readonly List<Order> orders = new List<Order>();
        private readonly List<PaymentType> paymentTypes = new List<PaymentType>();
        private readonly HostTerminal terminal = new HostTerminal();

        public FrontHost(string dataFolder, params string[] pins)
        {
            this.dataFolder = dataFolder;
            this.pins = new HashSet<string>(pins);
        }

        public ConsoleLog Log { get; } = new ConsoleLog();
        public List<string> ErrorMessages { get; } = new List<string>();
        public List<string> WarningMessages { get; } = new List<string>();

        /// <summary>Hands this host to the plug-in through PluginContext.</summary>
        public FrontHost Install()
        {
            PluginContext.Log = Log;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            return this;
        }

        public PaymentType AddPaymentType(string name, PaymentTypeKind kind, string paymentSystemKey = null)
        {
            var type = new PaymentType { Name = name, Kind = kind, SystemKey = paymentSystemKey };
            lock (sync) paymentTypes.Add(type);
            return type;
        }

        public Order AddOrder(int number, decimal sum, OrderStatus status = OrderStatus.New, string waiter = "Waiter")
        {
            var order = new Order { Number = number, ResultSum = sum, Status = status, Waiter = new User(waiter) };
            lock (sync) orders.Add(order);
            return order;
        }

        public string GetDataStorageDirectoryPath() => dataFolder;

        public IReadOnlyList<IPaymentType> GetPaymentTypes()
        {
            lock (sync) return paymentTypes.ToList();
        }

        public string GetPaymentSystemKey(IPaymentType paymentType) => (paymentType as PaymentType)?.SystemKey;

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isCardProcessor)
        {
            throw new LicenseRestrictionException($"No licence to register payment system '{paymentProcessor.PaymentSystemKey}'.");
        }

        public void AddErrorMessage(string message, string source, TimeSpan? displayTime = null)
        {
            lock (sync) ErrorMessages.Add(message);
            Log.Write("ERROR MESSAGE", $"[{source}] {message}");
        }

        public void AddWarningMessage(string message, string source, TimeSpan? displayTime = null)
        {
            lock (sync) WarningMessages.Add(message);
            Log.Write("WARNING MESSAGE", $"[{source}] {message}");
        }

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = false)
        {
            lock (sync)
                return orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed)).ToList();
        }

        public IOrder GetOrderById(Guid orderId) => Find(orderId);

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (sync) return orders.FirstOrDefault(o => o.Id == orderId);
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (sync) return Find(order.Id).ExternalData.TryGetValue(key, out var value) ? value : null;
        }

        public IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData, string chequeAdditionalInfo, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            var item = new PaymentItem
            {
                Type = paymentType, Sum = sum, CustomData = additionalData?.CustomData,
                Status = isProcessed ? PaymentStatus.Processed : PaymentStatus.Added
            };
            lock (sync) Find(order.Id).PaymentList.Add(item);
            return item;
        }

        public void ProcessPrepay(ICredentials credentials, IOrder order, IPaymentItem paymentItem)
        {
            Check(credentials);
            lock (sync)
            {
                PaymentItem item = FindPayment(order, paymentItem);
                item.IsPrepay = true;
                item.Status = PaymentStatus.Processed;
            }
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Check(credentials);
            lock (sync) Find(order.Id).PaymentList.Remove(FindPayment(order, paymentItem));
        }

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            DeletePaymentItem(paymentItem, order, credentials);

        public void CancelBill(ICredentials credentials, IOrder order)
        {
            Check(credentials);
            lock (sync)
            {
                Order stored = Find(order.Id);
                if (stored.Status != OrderStatus.Bill)
                    throw new InvalidOperationException($"Order {stored.Number} is not in Bill status.");
                stored.Status = OrderStatus.New;
            }
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            if (!pins.Contains(pin))
                throw new AuthenticationException("Unknown pin.");
            return new Credentials(this);
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            Check(credentials);
            lock (sync) ((EditSession)editSession).Apply();
            return new SubmittedEntities();
        }

        public IHostTerminal GetHostTerminal() => terminal;

        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => new[] { new PointOfSale() };

        public IHostTerminal GetLastChangedOrderTerminal(IOrder order) => terminal;

        public IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen =>
            Observable.Never<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public IBillChequePrintingNotification BillChequePrinting { get; } = new NoBillChequePrinting();
        public IObservable<(IOrder, IUser)> OrderBillCancelled => Observable.Never<(IOrder, IUser)>();
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => Observable.Never<EntityChangedEventArgs<IOrder>>();
        public IObservable<IScreen> ScreenChanged => Observable.Never<IScreen>();
        public IObservable<(IOrder, IUser)> BeforeDeleteOrder => Observable.Never<(IOrder, IUser)>();

        internal Order Find(Guid orderId)
        {
            lock (sync)
                return orders.FirstOrDefault(o => o.Id == orderId) ?? throw new InvalidOperationException($"Order {orderId} not found.");
        }

        private PaymentItem FindPayment(IOrder order, IPaymentItem paymentItem) =>
            Find(order.Id).PaymentList.FirstOrDefault(p => p.Id == paymentItem.Id) ?? throw new InvalidOperationException($"Payment {paymentItem.Id} not found.");

        private void Check(ICredentials credentials)
        {
            if (!(credentials is Credentials own) || own.Host != this)
                throw new AuthenticationException("Not authenticated.");
        }

        private sealed class Credentials : ICredentials
        {
            public Credentials(FrontHost host) { Host = host; }
            public FrontHost Host { get; }
        }

        /// <summary>This host prints no bills, as its other notifications never fire.</summary>
        private sealed class NoBillChequePrinting : IBillChequePrintingNotification
        {
            public IDisposable Subscribe(Func<Guid, BillCheque> handler) => System.Reactive.Disposables.Disposable.Empty;
        }

        private sealed class SubmittedEntities : ISubmittedEntities
        {
        }

        private sealed class HostTerminal : IHostTerminal
        {
            public Guid Id { get; } = Guid.NewGuid();
        }

        private sealed class PointOfSale : IPointOfSale
        {
            public Guid Id { get; } = Guid.NewGuid();
        }
    }

    /// <summary>Changes kept until the host submits them.</summary>
    internal sealed class EditSession : IEditSession
    {
        private readonly FrontHost host;
        private readonly List<Action> changes = new List<Action>();

        public EditSession(FrontHost host) { this.host = host; }

        public void AddOrderExternalData(string key, string value, IOrder order) =>
            changes.Add(() => host.Find(order.Id).ExternalData[key] = value);

        public void DeleteOrderExternalData(string key, IOrder order) =>
            changes.Add(() => host.Find(order.Id).ExternalData.Remove(key));

        public void AddPaymentItem(decimal sum, string chequeAdditionalInfo, IPaymentType paymentType, IOrder order) =>
            changes.Add(() => host.Find(order.Id).PaymentList.Add(new PaymentItem { Type = paymentType, Sum = sum }));

        public void ChangePaymentItemSum(decimal sum, decimal originalSum, decimal resultSum, IPaymentItem paymentItem, IOrder order) =>
            changes.Add(() => host.Find(order.Id).PaymentList.First(p => p.Id == paymentItem.Id).Sum = resultSum);

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) =>
            changes.Add(() => host.Find(order.Id).PaymentList.RemoveAll(p => p.Id == paymentItem.Id));

        internal void Apply() => changes.ForEach(change => change());
    }

    public sealed class ConsoleLog : ILog
    {
        public List<string> Lines { get; } = new List<string>();

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message, Exception exception = null) => Write("ERROR", exception == null ? message : message + " " + exception);

        internal void Write(string level, string message)
        {
            string line = $"{DateTime.Now:HH:mm:ss} [{level}] {message}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public sealed class User : IUser
    {
        public User(string name) { Name = name; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public string SystemKey { get; set; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsPrepay { get; set; }
        public PaymentStatus Status { get; set; }
        public string CustomData { get; set; }
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public decimal ResultSum { get; set; }
        public IUser Waiter { get; set; }
        public List<PaymentItem> PaymentList { get; } = new List<PaymentItem>();
        public IReadOnlyList<IPaymentItem> Payments => PaymentList.ToList();
        public IReadOnlyList<IOrderItem> Items { get; } = new IOrderItem[0];
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
    }

    public sealed class OrderEditScreen : IOrderEditScreen
    {
        public OrderEditScreen(IOrder order) { Order = order; }
        public IOrder Order { get; }
    }

    /// <summary>Answers the dialogs with what the caller set beforehand, and keeps the progress messages.</summary>
    public sealed class ViewManager : IViewManager
    {
        public int? ChooserIndex { get; set; }
        public IInputDialogResult InputResult { get; set; }
        public bool YesNoAnswer { get; set; }
        public List<string> ProgressMessages { get; } = new List<string>();

        public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textSelector, T selectedItem, ButtonWidth buttonWidth) where T : class =>
            ChooserIndex is int index ? items[index] : null;

        public IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword, bool enableCardSlider, bool enableBarcode) =>
            InputResult;

        public bool ShowYesNoPopup(string title, string message) => YesNoAnswer;

        public void ChangeProgressBarMessage(string message)
        {
            lock (ProgressMessages) ProgressMessages.Add(message);
        }
    }

    public sealed class ReceiptPrinter : IReceiptPrinter
    {
        public List<ReceiptSlip> Printed { get; } = new List<ReceiptSlip>();
        public void Print(ReceiptSlip slip) => Printed.Add(slip);
    }

    public sealed class PaymentDataContext : IPaymentDataContext
    {
        public string CustomData { get; set; }
        public string RollbackData { get; set; }
        public string GetCustomData() => CustomData;
        public void SetCustomData(string data) => CustomData = data;
        public string GetRollbackData() => RollbackData;
        public void SetRollbackData(string data) => RollbackData = data;
    }
}
