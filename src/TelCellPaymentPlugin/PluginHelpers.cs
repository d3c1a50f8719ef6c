/*
 * A static holder for plugin-wide state: the database version tag, the shared order and queue
 * contexts, and a Config snapshot. Load copies Settings into a new TelCellConfig and converts the
 * numeric QR settings into words through GetQrSize and GetQrCorrection. Code that reads Config,
 * such as TelCellQueue.AddInQueue for timeouts and Debug(object) for the debug flag, needs Load to
 * have run first. Small helpers cover logging, credentials and reading an enum member's EnumMember
 * value.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.TelCellPayment.SQL;
using Brarovo.Front.Api.TelCellPaymentPlugin.Properties;

namespace Brarovo.Front.Api.TelCellPaymentPlugin
{
    public static class PluginHelpers
    {
        /// <summary>
        /// Part of the queue database file name built in TelCellQueue, so changing it points the
        /// plugin at a different file.
        /// </summary>
        public static readonly string VersionDB = "006";

        public static readonly string PaymentSystemKey = "TelCell Payment";

        /// <summary>
        /// The order context that TelCellQueue.AddInQueue reads through GetOrder.
        /// </summary>
        public static TelCellPaymentContext DB;

        /// <summary>
        /// Assigned by TelCellQueue.CreateDB, which makes it the same object as TelCellQueue's
        /// singleton.
        /// </summary>
        public static TelCellQueue DBQueue;

        /// <summary>
        /// Null until Load runs.
        /// </summary>
        public static TelCellConfig Config;

        public static string PaymentSystemName => Settings.Default.RestaurantPaymentSystemName;

        public static string PluginName => $"{ThisAssembly.AssemblyName}/{ThisAssembly.AssemblyInformationalVersion}";

        /// <summary>
        /// Maps 1, 2, 4 and 5 to named sizes. Any other value, including 3 or 0, gives "normal".
        /// For example, QRCodeSize 4 yields "large".
        /// </summary>
        public static string GetQrSize()
        {
            string res = string.Empty;
            switch (Properties.Settings.Default.QRCodeSize)
            {
                case 1:
                    res = "tiny";
                    break;
                case 2:
                    res = "small";
                    break;
                case 4:
                    res = "large";
                    break;
                case 5:
                    res = "extralarge";
                    break;
                default:
                    res = "normal";
                    break;
            }

            return res;
        }

        /// <summary>
        /// Maps 1, 3 and 4. Any other value, for example 2, gives "medium".
        /// </summary>
        public static string GetQrCorrection()
        {
            string res = string.Empty;
            switch (Properties.Settings.Default.QRCodeCorrection)
            {
                case 1:
                    res = "low";
                    break;
                case 3:
                    res = "high";
                    break;
                case 4:
                    res = "ultra";
                    break;
                default:
                    res = "medium";
                    break;
            }

            return res;
        }


        /// <summary>
        /// Takes a snapshot of Settings. Later setting changes are not seen until Load runs again,
        /// and the QR values are stored as words, not numbers.
        /// </summary>
        public static void Load()
        {
            Config = new TelCellConfig
            {
                TimeoutQueueSec = Settings.Default.TimeoutQueueSec,
                TimeoutBetweenAttemptsSec = Settings.Default.TimeoutBetweenAttemptsSec,
                TimeoutRequestSec = Settings.Default.TimeoutRequestSec,
                PrechequeTimeOutMin = Settings.Default.PrechequeTimeOutMin,
                DebugMode = Settings.Default.DebugMode,
                NumberOfAttempts = Settings.Default.NumberOfAttempts,
                RestaurantMode = Settings.Default.RestaurantMode,
                ShopId = Settings.Default.ShopId,
                ShopKey = Settings.Default.ShopKey,
                RestaurantPaymentSystemName = Settings.Default.RestaurantPaymentSystemName,
                QRCodeCorrection = GetQrCorrection(),
                QRCodeSize = GetQrSize(),
                TelCellMessage = Settings.Default.TelCellMessage
            };
        }

        /// <summary> Пишет в лог только в режиме отладки </summary>
        public static void Debug(ILog log, string text) => log.Debug(text);

        /// <summary> Пишет объект (JSON) в лог только в режиме отладки </summary>
        public static void Debug(ILog log, object data)
        {
            // Config must already be loaded here, because the debug flag is read from it.
            if (Config.DebugMode)
            {
                log.DebugObject(data);
            }
        }

        /// <summary> Учетные данные пользователя плагина </summary>
        public static ICredentials GetDefaultCredentials(IOperationService operationService) => operationService.GetCredentials();

        /// <summary> Значение EnumMember элемента перечисления </summary>
        public static string GetEnumMemberValue<T>(T value) where T : Enum =>
            typeof(T).GetField(value.ToString()).GetCustomAttributes(typeof(EnumMemberAttribute), false)
                .Cast<EnumMemberAttribute>().FirstOrDefault()?.Value;
    }

    /// <summary>
    /// A plain settings bag filled by PluginHelpers.Load. The suffixes Sec and Min give the units.
    /// </summary>
    public class TelCellConfig
    {
        public bool DebugMode { get; set; }
        public int NumberOfAttempts { get; set; }

        /// <summary>
        /// Minutes added to DateTime.Now to set a queue row's Timeout in AddInQueue.
        /// </summary>
        public int PrechequeTimeOutMin { get; set; }


        /// <summary>
        /// Holds the word from GetQrCorrection, not the raw setting number.
        /// </summary>
        public string QRCodeCorrection { get; set; }

        /// <summary>
        /// Holds the word from GetQrSize, not the raw setting number.
        /// </summary>
        public string QRCodeSize { get; set; }

        /// <summary>
        /// Decides whether GetQueueRecievedByOrderId looks for Recieved or NewManual rows.
        /// </summary>
        public bool RestaurantMode { get; set; }

        public string RestaurantPaymentSystemName { get; set; }

        public string ShopId { get; set; }
        public string ShopKey { get; set; }
        public string TelCellMessage { get; set; }

        public int TimeoutBetweenAttemptsSec { get; set; }
        public int TimeoutQueueSec { get; set; }
        public int TimeoutRequestSec { get; set; }
    }
}
