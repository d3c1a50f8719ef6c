using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TelCellPayment.SQL;
using Brarovo.Front.Api.TelCellPaymentPlugin.Json;
using Brarovo.Front.Api.TelCellPaymentPlugin.PaymentClass;
using SQLCompact;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Brarovo.Front.Api.TelCellPaymentPlugin
{
  public static class TelCellExtensions
  {
        /// <summary> Парсим строку в decimal сумму </summary>
        /// <param name="voucherSumString"></param>
        /// <returns></returns>
        public static decimal GetDecimal(this string voucherSumString)
        {
            decimal sum = default(decimal);
            try
            {
                sum = decimal.Parse(voucherSumString, NumberStyles.AllowLeadingWhite |
                                                        NumberStyles.AllowTrailingWhite |
                                                        NumberStyles.AllowLeadingSign |
                                                        NumberStyles.AllowTrailingSign |
                                                        NumberStyles.AllowDecimalPoint |
                                                        NumberStyles.AllowThousands |
                                                        NumberStyles.AllowCurrencySymbol);
            }
            catch (FormatException)
            {
                try
                {
                    sum = decimal.Parse(voucherSumString.Replace(".", ","), NumberStyles.AllowLeadingWhite |
                                                                            NumberStyles.AllowTrailingWhite |
                                                                            NumberStyles.AllowLeadingSign |
                                                                            NumberStyles.AllowTrailingSign |
                                                                            NumberStyles.AllowDecimalPoint |
                                                                            NumberStyles.AllowThousands |
                                                                            NumberStyles.AllowCurrencySymbol);
                }
                catch (FormatException)
                {
                    sum = decimal.Parse(voucherSumString.Replace(",", "."), NumberStyles.AllowLeadingWhite |
                                                                            NumberStyles.AllowTrailingWhite |
                                                                            NumberStyles.AllowLeadingSign |
                                                                            NumberStyles.AllowTrailingSign |
                                                                            NumberStyles.AllowDecimalPoint |
                                                                            NumberStyles.AllowThousands |
                                                                            NumberStyles.AllowCurrencySymbol);
                }
            }
            return sum;
        }

        /// <summary> Конвертация содержимого XElement в строку </summary>
        /// <param name="el"></param>
        /// <returns></returns>
        public static string InnerXML(this XElement el)
        {
            XmlReader reader = el.CreateReader();
            reader.MoveToContent();
            return reader.ReadInnerXml();
        }

        /// <summary> Отправляет в лог JSON из объекта data </summary>
        /// <param name="log"></param>
        /// <param name="data">Объект для сериализации</param>
        /// <param name="ClassName">WARNING Параметр внутреннего использования! Крепко подумайте, прежде чем его использовать.</param>
        /// <param name="LineNumber">WARNING Параметр внутреннего использования! Крепко подумайте, прежде чем его использовать.</param>
        /// <param name="filename">WARNING Параметр внутреннего использования! Крепко подумайте, прежде чем его использовать.</param>
        public static void DebugObject(this ILog log, object data, [CallerMemberName] string ClassName = "", [CallerLineNumber] long LineNumber = 0, [CallerFilePath] string filename = "")
        {
            var json = JsonConvert.SerializeObject(data);
            log.Info(string.Format("{0} (file:{1} , line {2}) ::\n{3}", ClassName, Path.GetFileName(filename), LineNumber, json));
        }

        /// <summary> Если в конфигурации включён режим дебага - запишет сообщение в лог с приставкой (DEBUG) </summary>
        /// <param name="log">Лог</param>
        /// <param name="text">Текст</param>
        public static void Debug(this ILog log, string text)
        {
            if (PluginHelpers.Config.DebugMode)
            {
                log.Info("(DEBUG) " + text);
            }
        }

        /// <summary>
        /// Выполняет авторизацию для плагина.
        /// В случае неудачи - выбрасывает AuthenticationException.
        /// </summary>
        public static ICredentials GetCredentials(this IOperationService operationService)
        {
            if (operationService == null)
            {
                throw new ArgumentNullException("operationService");
            }

            try
            {
                return operationService.AuthenticateByPin("<PLUGIN_PIN>");
            }
            catch (AuthenticationException)
            {
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");
                throw;
            }
        }

        /// <summary>
        /// Подтверждает сеанс изменения данных и возвращает статус отправки данных.
        /// </summary>
        /// <param name="os">Объект, позволяющий взаимодействовать с системой</param>
        /// <param name="session">Сеанс изменения данных</param>
        /// <returns>Статус обновления сеанса</returns>
        public static ISubmittedEntities SubmitChanges(this IOperationService os, IEditSession session)
        {
            if (os == null)
            {
                throw new ArgumentNullException("os");
            }

            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            return os.SubmitChanges(os.GetCredentials(), session);
        }

        /// <summary> string в byte[] (UTF8)</summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static byte[] ToByte(this string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary> byte[] в string (UTF8)</summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ToByte(this byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary> Быстрый способ закодировать строку в BASE64 </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public static string Base64Encode(this string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return null;

            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        /// <summary> Быстрый способ раскодировать строку из BASE64 </summary>
        /// <param name="base64EncodedData"></param>
        /// <returns></returns>
        public static string Base64Decode(this string base64EncodedData)
        {
            if(string.IsNullOrEmpty(base64EncodedData)) return null;

            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }


        /// <summary> Быстрый способ создать md5 подпись </summary>
        /// <returns>строку с хэшем</returns>
        public static string CreateMD5(this string input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hash = md5.ComputeHash(inputBytes);

                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString().ToLower();
            }
        }

        /// <summary> Добавляет или изменяет оплату в заказе и сохраняет ответ во внешних данных заказа </summary>
        public static void SetType(IOperationService operationService, IPaymentItem paymentItem, IOrder order, TelCellResponse res)
        {
            IEditSession editSession = operationService.CreateEditSession();
            IPaymentItem item;

            if (paymentItem != null)
                item = order.Payments.FirstOrDefault(p => p.Type.Id == paymentItem.Type.Id);
            else
                item = order.Payments.FirstOrDefault(p => p.Type == TelCellPaymentPlugin.PaymentType);

            if (item == null)
            {
                // Нет оплаты этого типа: удалять нечего, добавляем только при ненулевой сумме заказа
                if(order.ResultSum != 0)
                {
                    editSession.AddPaymentItem(res.Context.PaidSum, null, TelCellPaymentPlugin.PaymentType, order); 
                }
                editSession.AddOrderExternalData("TelCellRollBack", JsonConvert.SerializeObject(res), order);
                operationService.SubmitChanges(operationService.GetCredentials(), editSession);
            }
            else
            {
                PluginContext.Log.InfoFormat("add type {0}", item.Type.Name);
                editSession.ChangePaymentItemSum(res.Context.PaidSum, res.Context.PaidSum, res.Context.PaidSum, item, order);
                editSession.AddOrderExternalData("TelCellRollBack", JsonConvert.SerializeObject(res), order);
                operationService.SubmitChanges(operationService.GetCredentials(), editSession);
            }
        }

        /// <summary> Ключ внешних данных заказа с данными счета </summary>
        private const string QrCodeDataKey = "TelCellQrCodeData";

        /// <summary> Настройки и локальное хранилище плагина </summary>
        public static void InitializeStorage()
        {
            PluginHelpers.Load();
            SQL40.Initialize();
            TelCellPaymentContext.CreateDB();
            TelCellQueue.CreateDB();
        }

        /// <summary> Создает счет для заказа, сохраняет его данные в заказе и возвращает текст QR-кода </summary>
        /// <param name="sum">Сумма счета; отрицательная - вся сумма заказа</param>
        public static string GenerateQrData(this IOrder order, decimal sum, string buyer = null, bool isClientQr = false)
        {
            if (sum < 0)
            {
                sum = order.ResultSum;
            }

            int iteration = (order.ExistsTelCellDataToOrder()?.Iteration ?? 0) + 1;
            DateTime validTime = DateTime.Now.AddMinutes(PluginHelpers.Config.PrechequeTimeOutMin);
            NewBill bill = new NewBill(order.Id, sum, order.Waiter.Name, validTime, iteration.ToString(), "51", buyer);
            GetPaymentStatus status = new GetPaymentStatus(order.Id, bill.CurrentTime, bill.Invoice);

            QrCodeDataClass qrData = new QrCodeDataClass
            {
                Iteration = iteration,
                QrCode = bill.ToString(),
                BillData = bill,
                ExpiriedDate = validTime,
                IsClientQr = isClientQr,
                RequestBillString = status.ToStringBillCheque(),
                RequestClearString = status.ToStringClearBill(),
                RequestCancelString = status.ToStringCancelBill(),
                OrderNumber = order.Number,
                OrderId = order.Id,
                ResultSum = sum
            };

            IEditSession session = PluginContext.Operations.CreateEditSession();
            session.AddOrderExternalData(QrCodeDataKey, JsonConvert.SerializeObject(qrData), order);
            PluginContext.Operations.SubmitChanges(session);
            return qrData.QrCode;
        }

        /// <summary> Данные счета, которые сейчас хранятся в заказе, или null </summary>
        public static QrCodeDataClass ExistsTelCellDataToOrder(this IOrder order)
        {
            string json = PluginContext.Operations.TryGetOrderExternalDataByKey(order, QrCodeDataKey);
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<QrCodeDataClass>(json);
        }

        /// <summary> Удаляет данные счета из заказа и возвращает то, что в нем осталось (null) </summary>
        public static QrCodeDataClass DeleteTelCellDataFromOrder(this IOrder order)
        {
            if (order.ExistsTelCellDataToOrder() != null)
            {
                IEditSession session = PluginContext.Operations.CreateEditSession();
                session.DeleteOrderExternalData(QrCodeDataKey, order);
                PluginContext.Operations.SubmitChanges(session);
            }
            return order.ExistsTelCellDataToOrder();
        }
  }
}
