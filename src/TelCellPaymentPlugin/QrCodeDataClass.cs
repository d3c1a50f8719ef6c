/*
 * Defines a fixed two-entry payment menu with localized names, and a settable holder for one QR
 * payment's data: the QR code, a bill, request strings, an order number and identifier, and a
 * resulting sum.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.TelCellPaymentPlugin.PaymentClass;

namespace Brarovo.Front.Api.TelCellPaymentPlugin
{
    internal class TelCellMenu
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Each read builds a new list, so changes a caller makes to the returned list or its
        /// entries are lost on the next read.
        /// </summary>
        static public List<TelCellMenu> PaymentMenu 
        { 
            get
            {
                return new List<TelCellMenu>()
                {
                    new TelCellMenu()
                    {
                        Id = 10001,
                        Name = Resources.Language.TelCellMenu_QRClient
                    },
                    new TelCellMenu()
                    {
                        Id = 10002,
                        Name = Resources.Language.TelCellMenu_ShowQr
                    },
                };
            } 
        }
    }

    public class QrCodeDataClass
    {
        public int Iteration { get; set; }
        public string QrCode { get; set; }
        public NewBill BillData { get; set; }
        /// <summary>
        /// Nullable, so it stays null until a date is assigned.
        /// </summary>
        public DateTime? ExpiriedDate { get; set; }
        public bool IsClientQr { get; set; }
        public string RequestBillString { get; set; }
        public string RequestClearString { get; set; }
        public string RequestCancelString { get; set; }
        public int OrderNumber { get; set; }
        public Guid OrderId { get; set; }
        public decimal ResultSum { get; set; }
    }
}
