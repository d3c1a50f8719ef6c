/*
 * Turns a raw TelCell reply into a TelCellResponse. A reply that starts with "E0" is split on ':'
 * into an error code and a description. Any other reply is parsed as flat "name=value" text:
 * ParseString takes a fresh list from ListOfSettings, records where each "name=" first appears,
 * orders the found entries by that position and cuts each value out as the text up to the next
 * found marker. Each value is converted by its Type, collected into a dictionary keyed by name,
 * and then sent through JSON so the JsonProperty names on TelCellResponseContext map it onto typed
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.TelCellPaymentPlugin.Helpers;
using Brarovo.Front.Api.TelCellPaymentPlugin.Json;

namespace Brarovo.Front.Api.TelCellPaymentPlugin.InternalClasses
{
    /// <summary>
    /// Данные о структуре фискального ответа
    /// </summary>
    public class TelCellResponseSettings
    {
        /// <summary>
        /// Наименование параметра
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Тип представления параметра
        /// </summary>
        public EnumTelCellResponseSettingsType Type { get; set; }

        /// <summary>
        /// Размер отступа
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// Позиция параметра
        /// </summary>
        public int? Position { get; set; }

        /// <summary>
        /// Значение параметра
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Offset defaults to 0. It is the number of leading characters ParseString drops from a
        /// value after the "name=" marker has been removed.
        /// </summary>
        public TelCellResponseSettings(string name, EnumTelCellResponseSettingsType type, int offset = 0)
        {
            this.Name = name;
            this.Type = type;
            this.Offset = offset;
        }

        /// <summary>
        /// Хелпер возвращающий структуру ответа
        /// </summary>
        /// <returns>Список настроек разбора ответа</returns>
        public static List<TelCellResponseSettings> ListOfSettings()
        {
            // A new list is built on every call because ParseString writes Position into these
            // objects. The order here does not matter, since parsing reorders entries by where
            // they occur in the text.
            return new List<TelCellResponseSettings>()
            {
                new TelCellResponseSettings("invoice", EnumTelCellResponseSettingsType.String),
                new TelCellResponseSettings("status", EnumTelCellResponseSettingsType.Enum),
                new TelCellResponseSettings("advice", EnumTelCellResponseSettingsType.String),
                new TelCellResponseSettings("sum", EnumTelCellResponseSettingsType.Decimal),
                new TelCellResponseSettings("currency", EnumTelCellResponseSettingsType.String),
                new TelCellResponseSettings("buyer", EnumTelCellResponseSettingsType.String),
                new TelCellResponseSettings("description", EnumTelCellResponseSettingsType.String),
                new TelCellResponseSettings("issuer_id", EnumTelCellResponseSettingsType.String),
                new TelCellResponseSettings("buyer_id", EnumTelCellResponseSettingsType.String),
                new TelCellResponseSettings("issue_time", EnumTelCellResponseSettingsType.DateTime),
                new TelCellResponseSettings("valid_time", EnumTelCellResponseSettingsType.DateTime),
                new TelCellResponseSettings("received_time", EnumTelCellResponseSettingsType.DateTime),
                new TelCellResponseSettings("paid_time", EnumTelCellResponseSettingsType.DateTime),
                new TelCellResponseSettings("paid_date", EnumTelCellResponseSettingsType.DateTime),
                new TelCellResponseSettings("paid_sum", EnumTelCellResponseSettingsType.Decimal, 1),
                new TelCellResponseSettings("paid_value", EnumTelCellResponseSettingsType.String),
                new TelCellResponseSettings("paid_total", EnumTelCellResponseSettingsType.Decimal, 1),
                new TelCellResponseSettings("paid_com", EnumTelCellResponseSettingsType.Decimal, 1),
                new TelCellResponseSettings("checksum", EnumTelCellResponseSettingsType.String),
                new TelCellResponseSettings("checksum2", EnumTelCellResponseSettingsType.String)
            };
        }

        /// <summary>
        /// Метод разбора ответа
        /// </summary>
        /// <param name="parsingString">Полученная строка с ответом</param>
        /// <returns>Разобранный объект с описанием элементов</returns>
        private static TelCellResponseContext ParseString(string parsingString)
        {
            // пытаемся логировать
            try
            {
                // Logging failures are swallowed so they cannot stop the parse.
                PluginHelpers.Debug(PluginContext.Log, $"TelCellResponseSettings.ParseString :: {parsingString}");
            }
            catch
            {
                // ignored
            }

            var listOfAtributes = ListOfSettings();

            // поиск позиций атрибутов и сортировка по позиции
            listOfAtributes.ForEach(s =>
            {
                // IndexOf gives the first occurrence of "name=". A name that is not found keeps
                // Position null.
                int pos = parsingString.IndexOf(s.Name + "=");
                if (pos > -1)
                {
                    s.Position = pos;
                }
            });
            // OrderBy puts null positions first, and Where then drops them, so the list holds only
            // the found attributes in text order.
            listOfAtributes = listOfAtributes.OrderBy(p => p.Position).Where(n => n.Position.HasValue).ToList();

            // Each name occurs once in ListOfSettings, so Add never meets a duplicate key.
            var resultObject = new Dictionary<string, object>();

            // цикл по набору атрибутов
            for (int i = 0; i < listOfAtributes.Count(); i++)
            {
                int startIndex = listOfAtributes[i].Position.Value;
                int endIndex = parsingString.Length;
                // проверяем не последний ли атрибут
                if (i != listOfAtributes.Count() - 1)
                {
                    // A value runs from its own marker to the next marker, or to the end for the
                    // last one. For example, in "invoice=12 status=NEW" the marker "invoice=" is
                    // at 0 and "status=" is at 11. The invoice segment "invoice=12 " is trimmed,
                    // and with the marker removed it gives "12".
                    endIndex = listOfAtributes[i + 1].Position.Value;
                }

                // выбираем из строки подготовленный атрибут
                string rezult = parsingString.Substring(startIndex, endIndex - startIndex).Trim().Replace(listOfAtributes[i].Name + "=", "");
                // отбрасываем отступ
                if (rezult.Length > 0)
                {
                    // With Offset 1, a value of length 4 keeps only its last 3 characters.
                    rezult = rezult.Remove(0, listOfAtributes[i].Offset);
                }

                // пустые значения пропускаем
                if (rezult.Length == 0)
                {
                    // A skipped value is absent from the dictionary, so its property keeps its
                    // default after deserialization.
                    continue;
                }
                
                object obj;
                switch (listOfAtributes[i].Type)
                {
                    case EnumTelCellResponseSettingsType.Decimal:
                        obj = rezult.GetDecimal();
                        PluginHelpers.Debug(PluginContext.Log, $"{listOfAtributes[i].Name}: {rezult} : {obj}");
                        break;
                    case EnumTelCellResponseSettingsType.DateTime:
                        // The value must contain "(", because only the text before it is parsed,
                        // and it must use the exact invariant format. If parsing fails, dtVal is
                        // DateTime.MinValue and that value is still stored.
                        DateTime.TryParseExact(rezult.Substring(0, rezult.IndexOf("(")).Trim(), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dtVal);
                        obj = dtVal;
                        break;
                    case EnumTelCellResponseSettingsType.Enum:
                        // Spaces become underscores, so "CANCELLED FOR REPEAT" parses as
                        // CANCELLED_FOR_REPEAT. Enum.Parse is case-sensitive and throws on a name
                        // that is not defined.
                        obj = Enum.Parse(typeof(EnumTelCellState), rezult.Replace(" ", "_"));
                        break;
                    default:
                        // String values are stored exactly as cut out, after trimming.
                        obj = rezult;
                        break;
                }

                // attribute add
                resultObject.Add(listOfAtributes[i].Name, obj);
            }

            // пытаемся логировать
            try
            {
                PluginHelpers.Debug(PluginContext.Log, $"TelCellResponseSettings.GetResponse :: {JsonConvert.SerializeObject(resultObject)}");
            }
            catch
            {
                // ignored
            }

            // The dictionary is serialized and then deserialized into TelCellResponseContext,
            // matched through the JsonProperty names. Keys that are missing leave those properties
            // at their defaults.
            return JsonConvert.DeserializeObject<TelCellResponseContext>(JsonConvert.SerializeObject(resultObject));
        }

        /// <summary>
        /// Метод, возвращающий разобранный ответ
        /// </summary>
        /// <param name="responseString">Ответ от банка</param>
        /// <returns>Разобранный объект с описанием элементов</returns>
        public static TelCellResponse GetResponse(string responseString)
        {
            // Context stays null on an error reply, and the error fields stay empty on a parsed
            // one.
            var telCellResponse = new TelCellResponse() { Context = null, ErrorCode = string.Empty, ErrorDescription = string.Empty };

            // разбор кода ошибки
            if (responseString.StartsWith("E0"))
            {
                // The reply must contain at least one ':', otherwise responses[1] throws. The
                // description is only the text between the first and second colons.
                string[] responses = responseString.Split(':');
                telCellResponse.ErrorCode = responses[0];
                telCellResponse.ErrorDescription = responses[1];
            }
            else
            {
                PluginHelpers.Debug(PluginContext.Log, responseString);
                // Parse exceptions are not caught here and reach the caller.
                telCellResponse.Context = ParseString(responseString);
            }
            return telCellResponse;
        }
    }
}
