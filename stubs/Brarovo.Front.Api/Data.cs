// Stands in for the host front program's API (Brarovo.Front.Api): the data types the plug-in reads.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;

namespace Brarovo.Front.Api.Data.Common
{
    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }

    public interface ISubmittedEntities
    {
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ICredentials
    {
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
        Guid Id { get; }
    }

    public interface IHostTerminal
    {
        Guid Id { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public interface IOrderItem
    {
        object DeletionMethod { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        Security.IUser Waiter { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IOrderItem> Items { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card,
        External
    }

    public enum PaymentStatus
    {
        Added,
        Processed
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        bool IsPrepay { get; }
        PaymentStatus Status { get; }
    }

    public sealed class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    public interface IPaymentDataContext
    {
        string GetCustomData();
        void SetCustomData(string data);
        string GetRollbackData();
        void SetRollbackData(string data);
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    public sealed class BillCheque
    {
        public XElement BeforeFooter { get; set; }
        public XElement AfterFooter { get; set; }
    }

    public sealed class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IScreenWithOrder : IScreen { IOrder Order { get; } }
    public interface IOrderEditScreen : IScreen { IOrder Order { get; } }
    public interface IOrderPayScreen : IScreen { IOrder Order { get; } }
    public interface IDeliveryOrderEditScreen : IScreen { IOrder Order { get; } }
    public interface IScreenWithDelivery : IScreen { IOrder Order { get; } }
}

namespace Brarovo.Front.Api.Data.View
{
    public interface IInputDialogResult
    {
    }

    public sealed class StringInputDialogResult : IInputDialogResult
    {
        public StringInputDialogResult(string result) { Result = result; }
        public string Result { get; }
    }

    public sealed class BarcodeInputDialogResult : IInputDialogResult
    {
        public BarcodeInputDialogResult(string barcode) { Barcode = barcode; }
        public string Barcode { get; }
    }
}

namespace Brarovo.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}

namespace Brarovo.Front.Api.UI
{
    public enum ButtonWidth
    {
        OneFourth,
        OneThird,
        Half,
        Full
    }

    public interface IViewManager
    {
        T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textSelector, T selectedItem, ButtonWidth buttonWidth) where T : class;
        Data.View.IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword, bool enableCardSlider, bool enableBarcode);
        bool ShowYesNoPopup(string title, string message);
        void ChangeProgressBarMessage(string message);
    }
}

namespace Brarovo.Front.Api.Editors
{
    public interface IEditSession
    {
        void AddOrderExternalData(string key, string value, IOrder order);
        void DeleteOrderExternalData(string key, IOrder order);
        void AddPaymentItem(decimal sum, string chequeAdditionalInfo, IPaymentType paymentType, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal originalSum, decimal resultSum, IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }
}

namespace Brarovo.Front.Api.Extensions
{
    using Brarovo.Front.Api.Data.Cheques;
    using Brarovo.Front.Api.Data.Organization;
    using Brarovo.Front.Api.Data.Security;
    using Brarovo.Front.Api.UI;

    /// <summary>The older subscription forms, over the notifications.</summary>
    public static class NotificationExtensions
    {
        public static IDisposable SubscribeOnNavigatingToPaymentScreen(this INotificationService notifications, Action<IOrder, IPointOfSale, IOperationService, IViewManager> handler)
        {
            return notifications.NavigatingToPaymentScreen.Subscribe(e => handler(e.Item1, e.Item2, e.Item3, e.Item4));
        }

        public static IDisposable SubscribeOnBillChequePrinting(this INotificationService notifications, Func<Guid, BillCheque> handler)
        {
            return notifications.BillChequePrinting.Subscribe(handler);
        }

        public static IDisposable SubscribeOnBeforeDeleteOrder(this INotificationService notifications, Action<IOrder, IUser> handler)
        {
            return notifications.BeforeDeleteOrder.Subscribe(e => handler(e.Item1, e.Item2));
        }
    }
}
