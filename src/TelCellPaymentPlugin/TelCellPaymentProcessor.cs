/*
 * Runs TelCell QR payments for an order and reverses them. CollectData refuses an order that
 * already has a TelCell payment and stores custom data with SilentPay off, which CanPaySilently
 * reads back. Pay either takes a buyer's code or prints a bill QR, then waits for a PaymentWindow
 * shown with ShowDialog. On success Pay saves the order's TelCell data as rollback data and
 * removes it from the order, as PaySilently also does. The cancel and return methods hand that
 * rollback data to TelCellReturnPayment, which polls the shared TelCellUploader until the service
 * reports a state in the REJECTED to FAILED range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.TelCellPayment;
using Brarovo.Front.Api.TelCellPaymentPlugin;
using Brarovo.Front.Api.TelCellPaymentPlugin.Helpers;
using Brarovo.Front.Api.TelCellPaymentPlugin.Json;
using Brarovo.Front.Api.TelCellPaymentPlugin.Properties;
using Brarovo.Front.Api.TelCellPaymentPlugin.Resources;
using RestSharp;
using UI = Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.TelCellPaymentPlugin
{
	public class TelCellPaymentProcessor : IPaymentProcessor
	{
		/// <summary>
		/// The same uploader is handed to each PaymentWindow and used by TelCellReturnPayment for
		/// cancel polling.
		/// </summary>
		private TelCellUploader uploader;

		public string PaymentSystemKey => PluginHelpers.PaymentSystemKey;

		public string PaymentSystemName => PluginHelpers.PaymentSystemName;

		/// <summary>
		/// Gives the chooser popup the caption of each menu button from the item's Name.
		/// </summary>
		private readonly Func<TelCellMenu, string> menuSelect = item => item.Name;

		public TelCellPaymentProcessor(TelCellUploader uploader)
		{
			this.uploader = uploader;
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Allows only one TelCell payment per order. Any existing payment whose type Id matches
		/// the plugin's TelCell payment type ends the call with an error naming the payment system.
		/// </summary>
		public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
		{
			IOrder order = PluginContext.Operations.TryGetOrderById(orderId);
			if (order.Payments.Any(x => x.Type.Id == TelCellPaymentPlugin.PaymentType.Id))
			{
				throw new PaymentActionFailedException(string.Format(Language.TelCellPaymentProcessor_CollectData_PaymentAlreadyRegistredInOrder, PaymentSystemName));
			}
			// SilentPay is written as false here, so CanPaySilently returns false for custom data
			// stored by this method.
			context.SetCustomData(JsonConvert.SerializeObject(new PaymentAdditionalData
			{
				SilentPay = false
			}));
		}

		public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
		{
			bool payByClientQr = false;
			// With client-QR reading enabled, the cashier first chooses how to pay. Otherwise
			// payByClientQr stays false and the printed-bill path runs.
			if (Settings.Default.CanReadClientQr)
			{
				TelCellMenu telCellMenu = viewManager.ShowChooserPopup(PluginHelpers.PaymentSystemName, TelCellMenu.PaymentMenu, menuSelect, null, UI.ButtonWidth.OneFourth);
				if (telCellMenu == null)
				{
					throw new PaymentActionFailedException(Language.TelCellPaymentProcessor_CollectData_PaymentValueNotSelected);
				}
				// Id 10001 selects the client-QR path and 10002 the printed bill. Any other Id
				// ends Pay with the same error as making no choice.
				switch (telCellMenu.Id)
				{
				case 10002:
					break;
				case 10001:
					payByClientQr = true;
					break;
				default:
					throw new PaymentActionFailedException(Language.TelCellPaymentProcessor_CollectData_PaymentValueNotSelected);
				}
			}
			// qrText and printQr are only set on the bill path, so the client-QR path prints
			// nothing.
			string qrText = string.Empty;
			bool printQr = false;
			// Raised here and lowered again on every way out of Pay, so the background check resumes.
			ObservableEventsHelpers.TimerBlockerPublish?.Invoke(true);
			try
			{
				if (payByClientQr)
				{
					PluginContext.Log.Info("Pay by user QR...");
					string buyerCode = string.Empty;
					// The dialog can return either a scanned barcode or typed text, and both feed
					// buyerCode. Any other result leaves buyerCode empty, which is refused below.
					IInputDialogResult inputDialogResult = viewManager.ShowExtendedKeyboardDialog(PaymentSystemName, string.Empty, false, 20, false, false, false, true);
					if (inputDialogResult is BarcodeInputDialogResult barcodeInputDialogResult)
					{
						buyerCode = barcodeInputDialogResult.Barcode;
					}
					if (inputDialogResult is StringInputDialogResult stringInputDialogResult)
					{
						buyerCode = stringInputDialogResult.Result;
					}
					PluginContext.Log.Info("Pay by user QR buyerCode :" + buyerCode);
					if (string.IsNullOrEmpty(buyerCode))
					{
						throw new PaymentActionFailedException("Не указан код клиента.");
					}
					PluginContext.Log.Info("telCellData not exist generate by QR...");
					order.GenerateQrData(sum, buyerCode, true);
				}
				else
				{
					PluginHelpers.Debug(PluginContext.Log, $"Pay :: Order in '{order.Status}' status");
					// Only an order already in Bill status may reuse stored QR data. Any other
					// status generates and prints a new code.
					if (order.Status == OrderStatus.Bill)
					{
						QrCodeDataClass qrCodeDataClass = order.ExistsTelCellDataToOrder();
						// Stored client-QR data is never reused as a bill. It is dropped here so a
						// fresh bill code is generated.
						if (qrCodeDataClass != null && qrCodeDataClass.IsClientQr)
						{
							qrCodeDataClass = null;
						}
						if (qrCodeDataClass != null)
						{
							// Expired data is regenerated and printed. For unexpired data with the
							// same sum, for example a sum of 1500 against a stored ResultSum of
							// 1500, the old QrCode is kept and the cashier is asked whether to
							// print it again. A sum of 1200 against 1500 gets new data and a
							// print.
							if (qrCodeDataClass.ExpiriedDate.Value < DateTime.Now)
							{
								qrText = order.GenerateQrData(sum);
								printQr = true;
							}
							else if (sum == qrCodeDataClass.ResultSum)
							{
								printQr = viewManager.ShowYesNoPopup(PluginHelpers.PaymentSystemName, Language.TelCellPaymentProcessor_Pay_PrintQrAgain);
								qrText = qrCodeDataClass.QrCode;
							}
							else
							{
								qrText = order.GenerateQrData(sum);
								printQr = true;
							}
						}
						else
						{
							qrText = order.GenerateQrData(sum);
							printQr = true;
						}
					}
					else
					{
						qrText = order.GenerateQrData(sum);
						printQr = true;
					}
					if (printQr)
					{
						// The slip is a center block holding the configured message and a qrcode
						// element whose size and correction come from plugin helpers, followed by
						// an np element.
						XElement doc = new XElement("doc", new XElement("center", Settings.Default.TelCellMessage, new XElement("qrcode", new XAttribute("size", PluginHelpers.GetQrSize()), new XAttribute("correction", PluginHelpers.GetQrCorrection()), qrText), new XElement("np")));
						PluginHelpers.Debug(PluginContext.Log, doc.InnerXML());
						printer.Print(new ReceiptSlip
						{
							Doc = doc
						});
					}
				}
				PaymentWindow paymentWindow = null;
				PluginHelpers.Debug(PluginContext.Log, "Pay  :: external screen started");
				// The data is read again here, after any generation above, so the window gets the
				// order's current TelCell data.
				QrCodeDataClass orderExistData = order.ExistsTelCellDataToOrder();
				PluginHelpers.Debug(PluginContext.Log, "Pay  :: ExternalData : " + JsonConvert.SerializeObject(orderExistData));
				// The window is built and shown on the application dispatcher from a separate
				// task, and task.Wait keeps Pay blocked until ShowDialog returns. Exceptions from
				// the window are logged and swallowed, which leaves paymentWindow null.
				Task task = new Task(() =>
				{
					Application.Current.Dispatcher.Invoke(() =>
					{
						try
						{
							// The window's mode follows payByClientQr. These are the same
							// EnumTelCellSending values the uploader uses to pick its request
							// string.
							paymentWindow = new PaymentWindow(orderExistData, uploader, payByClientQr ? EnumTelCellSending.PayByClientQr : EnumTelCellSending.Bill);
							paymentWindow.ShowDialog();
						}
						catch (Exception ex)
						{
							PluginContext.Log.Info(ex.ToString());
						}
					});
				});
				task.Start();
				task.Wait();
				// A window that could not be shown is a payment that did not complete.
				if (paymentWindow == null || paymentWindow.ReturnStatus == ReturnStatus.Failed)
				{
					throw new PaymentActionFailedException(Language.Pay_OperationNotCompleted);
				}
				// Rollback data must be taken before the TelCell data is deleted from the order.
				// TelCellReturnPayment later deserializes this rollback data to cancel the
				// payment.
				context.SetRollbackData(JsonConvert.SerializeObject(order.ExistsTelCellDataToOrder()));
				order.DeleteTelCellDataFromOrder();
				PluginContext.Log.Info($"TelCellPaymentProcessor.PaySilently :: Order #{order.Number} ({order.Id}) has been payment normally.");
			}
			finally
			{
				ObservableEventsHelpers.TimerBlockerPublish?.Invoke(false);
			}
		}

		/// <summary>
		/// Cancels using the rollback data stored by Pay or PaySilently, with progress messages
		/// shown through viewManager. orderId must have a value, as .Value throws otherwise.
		/// </summary>
		public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
		{
			IOrder order = PluginContext.Operations.GetOrderById(orderId.Value);
			PluginContext.Log.Info($"EmergencyCancelPayment :: Order #{order.Number} ({order.Id}) started.");
			if (TelCellReturnPayment(context, viewManager) == ReturnStatus.Failed)
			{
				throw new PaymentActionFailedException(Language.EmergencyCancelPayment_ReturnCantBeCompleted);
			}
			PluginContext.Log.Info($"EmergencyCancelPayment :: Order #{order.Number} ({order.Id}) finished.");
		}

		/// <summary>
		/// Performs the same cancel as EmergencyCancelPayment, and on success also deletes the
		/// order's TelCell data. On failure the exception is thrown first and the data stays on the
		/// order.
		/// </summary>
		public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
		{
			IOrder order = PluginContext.Operations.GetOrderById(orderId.Value);
			PluginContext.Log.Info($"ReturnPayment :: Order #{order.Number} ({order.Id}) started.");
			if (TelCellReturnPayment(context, viewManager) == ReturnStatus.Failed)
			{
				throw new PaymentActionFailedException(Language.EmergencyCancelPayment_ReturnCantBeCompleted);
			}
			PluginContext.Log.Info($"ReturnPayment :: Order #{order.Number} ({order.Id}) finished.");
			order.DeleteTelCellDataFromOrder();
		}

		public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
		{
		}

		public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
		{
			throw new NotImplementedException();
		}

		public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// No view manager is passed here, so TelCellReturnPayment subscribes no progress messages
		/// while it polls.
		/// </summary>
		public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			IOrder order = PluginContext.Operations.GetOrderById(orderId.Value);
			PluginContext.Log.Info($"EmergencyCancelPaymentSilently :: Order #{order.Number} ({order.Id}) started.");
			if (TelCellReturnPayment(context) == ReturnStatus.Failed)
			{
				throw new PaymentActionFailedException(Language.EmergencyCancelPayment_ReturnCantBeCompleted);
			}
			PluginContext.Log.Info($"EmergencyCancelPaymentSilently :: Order #{order.Number} ({order.Id}) finished.");
		}

		/// <summary>
		/// Missing custom data, or JSON that deserializes to null, gives false. Otherwise the
		/// stored SilentPay flag decides.
		/// </summary>
		public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
		{
			string customData = context.GetCustomData();
			if (customData == null)
			{
				return false;
			}
			return JsonConvert.DeserializeObject<PaymentAdditionalData>(customData)?.SilentPay ?? false;
		}

		/// <summary>
		/// Finishes a payment without a window or service calls. It keeps the same order as the end
		/// of Pay: rollback data first, then deletion.
		/// </summary>
		public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			context.SetRollbackData(JsonConvert.SerializeObject(order.ExistsTelCellDataToOrder()));
			order.DeleteTelCellDataFromOrder();
			PluginContext.Log.Info($"TelCellPaymentProcessor.PaySilently :: Order #{order.Number} ({order.Id}) has been payment silently.");
		}

		/// <summary>
		/// Polls the cancel status until the service reports a state from REJECTED to FAILED. Each retry waits
		/// 5 seconds and at most 42 requests are made, so about 3.5 minutes in the worst case.
		/// Returns Failed if no such state ever arrives.
		/// </summary>
		private ReturnStatus TelCellReturnPayment(IPaymentDataContext context, UI.IViewManager vm = null)
		{
			QrCodeDataClass qrCodeDataClass = null;
			try
			{
				// Any parse failure, including a missing rollback string, is logged and reported
				// as no data to return.
				qrCodeDataClass = JsonConvert.DeserializeObject<QrCodeDataClass>(context.GetRollbackData());
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error("ReturnPayment (Json) ::" + ex.Message, ex);
				throw new PaymentActionFailedException(Language.TelCellReturnPayment_NoDataToReturnByTelCell);
			}
			// A stored JSON null also deserializes to null and ends the return here.
			if (qrCodeDataClass == null)
			{
				throw new PaymentActionFailedException(Language.TelCellReturnPayment_NoDataToReturnByTelCell);
			}
			IDisposable disposableBlock = null;
			// With a view manager, each message on DisplayNotifyChanged updates its progress bar
			// until the subscription is disposed after the loop.
			if (vm != null)
			{
				disposableBlock = ObservableEventsHelpers.DisplayNotifyChanged.Subscribe(message => vm.ChangeProgressBarMessage(message));
			}
			ReturnStatus result = ReturnStatus.Failed;
			bool isExit = false;
			int attempt = 0;
			while (true)
			{
				// Each pass sends the cancel request string. A null response or context leaves
				// status empty, and the loop simply retries.
				TelCellResponse response = uploader.GetPaymentBillStatusResponse(qrCodeDataClass, EnumTelCellSending.Cancel);
				EnumTelCellState? status = response?.Context?.Status;
				if (status.HasValue)
				{
					// This test depends on enum order: any member whose value lies between
					// REJECTED and FAILED, inclusive, counts as a finished cancel.
					if (status.Value >= EnumTelCellState.REJECTED && status.Value <= EnumTelCellState.FAILED)
					{
						result = ReturnStatus.Success;
						isExit = true;
					}
					else if (status.Value == EnumTelCellState.CANCELLED_FOR_REPEAT)
					{
						// CANCELLED_FOR_REPEAT keeps result Failed but does not end polling.
						result = ReturnStatus.Failed;
					}
				}
				// If the last request also lacks a finishing state, result is still Failed from
				// its initial value.
				if (isExit || attempt > 40)
				{
					break;
				}
				attempt++;
				// The wait is split in two halves so the sending notice appears midway between
				// requests.
				Thread.Sleep(2500);
				ObservableEventsHelpers.DisplayNotifyPublish?.Invoke(Language.GetPaymentBillStatusResponse_SendRequestToHost);
				Thread.Sleep(2500);
			}
			disposableBlock?.Dispose();
			return result;
		}

		public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			throw new NotImplementedException();
		}

		public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
		{
		}
	}
}
