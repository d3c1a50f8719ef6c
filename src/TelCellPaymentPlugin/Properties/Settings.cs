/*
 * Exposes the plug-in's options as read-only, application-scoped properties over
 * ApplicationSettingsBase. Each getter casts the indexer value stored under its own name. All
 * values are loaded on the first read and cached after that, so this instance does not see edits
 * to the configuration file unless it is reloaded. The flags turn behaviour on and off, and the
 * integers carry counts, sizes and times in the units their summaries give. The strings carry the
 * shop's identity in the service, texts shown on the till and the service address.
 */
namespace Brarovo.Front.Api.TelCellPaymentPlugin.Properties
{
    /// <summary>
    /// Настройки плагина (applicationSettings в конфигурации программы, загрузившей плагин).
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Created once, when the class is first used, and shared by every reader. Synchronized
        /// makes indexer reads and the first load from the configuration take a lock, so properties
        /// can be read from several threads. The cast back to Settings works because Synchronized
        /// returns the same instance it was given.
        /// </summary>
        private static Settings defaultInstance = (Settings)global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings());

        /// <summary>
        /// Every property below reads through the indexer of this shared instance. Each value comes
        /// from the configuration file or, when that entry is missing, from the DefaultSettingValue
        /// string converted to the property's type: "30" becomes the int 30 and "True" becomes the
        /// bool true. The key string in each getter must match the property name exactly, or the
        /// read throws SettingsPropertyNotFoundException. A rename must therefore change the key
        /// and the configuration entry too.
        /// </summary>
        public static Settings Default => defaultInstance;

        /// <summary>Печатать QR-код на пречеке и проверять оплату пречеков в фоне</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool BillChequeEnable => (bool)this["BillChequeEnable"];

        /// <summary>Разрешить оплату по коду кошелька гостя</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CanReadClientQr => (bool)this["CanReadClientQr"];

        /// <summary>Показывать QR-код в окне оплаты</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowQrOnFront => (bool)this["ShowQrOnFront"];

        /// <summary>Писать отладочные сообщения в лог</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DebugMode => (bool)this["DebugMode"];

        /// <summary>Режим ресторана</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool RestaurantMode => (bool)this["RestaurantMode"];

        /// <summary>Размер QR-кода: 1 - tiny, 2 - small, 3 - normal, 4 - large, 5 - extralarge</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int QRCodeSize => (int)this["QRCodeSize"];

        /// <summary>Коррекция QR-кода: 1 - low, 2 - medium, 3 - high, 4 - ultra</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int QRCodeCorrection => (int)this["QRCodeCorrection"];

        /// <summary>Число попыток запроса статуса</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int NumberOfAttempts => (int)this["NumberOfAttempts"];

        /// <summary>Таймаут очереди, сек.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int TimeoutQueueSec => (int)this["TimeoutQueueSec"];

        /// <summary>Время жизни счета (пречека), мин.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int PrechequeTimeOutMin => (int)this["PrechequeTimeOutMin"];

        /// <summary>Пауза между попытками, сек.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int TimeoutBetweenAttemptsSec => (int)this["TimeoutBetweenAttemptsSec"];

        /// <summary>Таймаут запроса к сервису счетов, сек.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int TimeoutRequestSec => (int)this["TimeoutRequestSec"];

        /// <summary>Идентификатор магазина в сервисе счетов</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ShopId => (string)this["ShopId"];

        /// <summary>Ключ магазина в сервисе счетов</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ShopKey => (string)this["ShopKey"];

        /// <summary>Название платежной системы на кассе</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Мобильный кошелек")]
        public string RestaurantPaymentSystemName => (string)this["RestaurantPaymentSystemName"];

        /// <summary>Текст над QR-кодом</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Отсканируйте QR-код для оплаты")]
        public string TelCellMessage => (string)this["TelCellMessage"];

        /// <summary>Адрес сервиса счетов</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://telcellmoney.am/invoices")]
        public string TelCellServiceUrl => (string)this["TelCellServiceUrl"];
    }
}
