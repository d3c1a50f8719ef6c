/*
 * Sends TelCell status and cancel requests over HTTP and turns the replies into TelCellResponse
 * objects. The constructor fixes the service URL and timeouts from settings. DefaultRequest turns
 * a flat JSON payload into a POST carrying query parameters. GetPaymentBillStatusResponse picks
 * the payload for an action, sends it and classifies the outcome, publishing status text through
 * DisplayNotifyPublish along the way.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TelCellPayment;
using Brarovo.Front.Api.TelCellPaymentPlugin.Helpers;
using Brarovo.Front.Api.TelCellPaymentPlugin.InternalClasses;
using Brarovo.Front.Api.TelCellPaymentPlugin.Json;
using Brarovo.Front.Api.TelCellPaymentPlugin.Properties;
using Brarovo.Front.Api.TelCellPaymentPlugin.Resources;
using RestSharp;

namespace Brarovo.Front.Api.TelCellPaymentPlugin
{
	public sealed class TelCellUploader : IDisposable
	{
		/// <summary>
		/// One client is reused for every request this uploader makes.
		/// </summary>
		private RestClient restClient;

		public TelCellUploader()
		{
			// TimeoutRequestSec is in seconds: a setting of 30 gives 30000 ms for both timeouts.
			restClient = new RestClient(Settings.Default.TelCellServiceUrl)
			{
				Timeout = 1000 * Settings.Default.TimeoutRequestSec,
				ReadWriteTimeout = 1000 * Settings.Default.TimeoutRequestSec
			};
		}

		/// <summary>
		/// Default Request
		/// </summary>
		private IRestRequest DefaultRequest(string payloadString)
		{
			// With RequestFormat None and no body added, everything travels in the query string.
			// The request's own Timeout is 300000 ms, five minutes.
			RestRequest restRequest = new RestRequest(Method.POST)
			{
				RequestFormat = DataFormat.None,
				Timeout = 300000
			};
			restRequest
				.AddHeader("Accept", "*/*")
				.AddHeader("Accept-Encoding", "gzip, deflate, br")
				.AddHeader("User-Agent", PluginHelpers.PluginName);

			// The payload is a flat JSON object of strings, and each pair becomes one query
			// parameter on the POST; the body is left empty. An empty payload adds none.
			Dictionary<string, string> items = JsonConvert.DeserializeObject<Dictionary<string, string>>(payloadString);
			// The false argument tells RestSharp not to URL-encode, so values go out exactly as
			// written in the payload. A payload with nested objects or arrays fails
			// deserialization, and the exception propagates to the caller.
			foreach (var item in items ?? new Dictionary<string, string>())
			{
				restRequest.AddQueryParameter(item.Key, item.Value, false);
			}
			return restRequest;
		}

		/// <summary>
		/// Получение статуса оплаты счета
		/// </summary>
		/// <param name="telcellData">Данные счета</param>
		/// <returns>telCellTicket</returns>
		public TelCellResponse GetPaymentBillStatusResponse(QrCodeDataClass telcellData, EnumTelCellSending action)
		{
			// A sending notice is published before any request is built.
			ObservableEventsHelpers.DisplayNotifyPublish?.Invoke(Language.GetPaymentBillStatusResponse_SendRequestToHost);
			// The response starts with empty error fields and a null context, so every path
			// returns an object.
			TelCellResponse telCellResponse = new TelCellResponse
			{
				ErrorCode = string.Empty,
				ErrorDescription = string.Empty,
				Context = null
			};
			string requestString = string.Empty;
			// The action picks which prepared string from the bill data is sent. An action without
			// a case leaves requestString empty, which sends a request with no parameters.
			switch (action)
			{
			case EnumTelCellSending.PayByClientQr:
				requestString = telcellData.BillData.ToClientQrPaymentString();
				break;
			case EnumTelCellSending.Bill:
				requestString = telcellData.RequestBillString;
				break;
			case EnumTelCellSending.Cancel:
				requestString = telcellData.RequestCancelString;
				break;
			case EnumTelCellSending.Reject:
				requestString = telcellData.RequestClearString;
				break;
			}
			PluginHelpers.Debug(PluginContext.Log, "GetPaymentBillStatusResponse :: =>\n" + requestString);
			IRestRequest restRequest = DefaultRequest(requestString);
			IRestResponse restResponse = restClient.Execute(restRequest);
			// There are three outcomes. A completed 200 reply is parsed. A completed reply with
			// another status keeps that status name as ErrorCode, for example NotFound. A
			// transport failure copies StatusCode and ErrorMessage the same way.
			if (restResponse.ResponseStatus == ResponseStatus.Completed)
			{
				PluginHelpers.Debug(PluginContext.Log, "GetPaymentBillStatusResponse :: <=\n" + restResponse.Content);
				if (restResponse.StatusCode == HttpStatusCode.OK)
				{
					telCellResponse = TelCellResponseSettings.GetResponse(restResponse.Content);
					// The listed codes show the service's own description, and E0007 shows a fixed
					// waiting text instead. Other codes show nothing here but are still logged
					// below.
					switch (telCellResponse.ErrorCode)
					{
					case "I0001":
					case "E0001":
					case "E0002":
					case "E0003":
					case "E0004":
					case "E0005":
					case "E0006":
					case "E0009":
						ObservableEventsHelpers.DisplayNotifyPublish?.Invoke(telCellResponse.ErrorDescription ?? "");
						break;
					case "E0007":
						ObservableEventsHelpers.DisplayNotifyPublish?.Invoke("Ожидание оплаченного счета в системе...");
						break;
					}
					if (!string.IsNullOrEmpty(telCellResponse.ErrorCode))
					{
						PluginContext.Log.Error(telCellResponse.ErrorCode + " / " + telCellResponse.ErrorDescription);
					}
					// A 200 reply with neither a context nor an error code becomes I0001 with a
					// description, and that description is then published below.
					if (telCellResponse.Context == null && string.IsNullOrEmpty(telCellResponse?.ErrorCode ?? string.Empty))
					{
						telCellResponse.ErrorCode = "I0001";
						telCellResponse.ErrorDescription = "Context data is null";
					}
				}
				else
				{
					telCellResponse.ErrorCode = restResponse.StatusCode.ToString();
					telCellResponse.ErrorDescription = restResponse.ErrorMessage;
					PluginContext.Log.Error($"TelCellUploader.GetPaymentStatusQueue (Http response) :: Order ${telcellData.OrderNumber} ({telcellData.OrderId}) / {restResponse.StatusCode} / {restResponse.ErrorMessage}");
				}
			}
			else
			{
				telCellResponse.ErrorCode = restResponse.StatusCode.ToString();
				telCellResponse.ErrorDescription = restResponse.ErrorMessage;
				PluginContext.Log.Error($"TelCellUploader.GetPaymentStatusQueue (Response error) :: Order ${telcellData.OrderNumber} ({telcellData.OrderId}) / {restResponse.ResponseStatus}");
			}
			// After any error text, a present context adds the text of its Status enum member.
			// TelCellReturnPayment reads Context.Status from the result and treats a null Context
			// as no answer yet.
			if (!string.IsNullOrEmpty(telCellResponse.ErrorDescription))
			{
				ObservableEventsHelpers.DisplayNotifyPublish?.Invoke(telCellResponse.ErrorDescription ?? "");
			}
			if (telCellResponse.Context != null)
			{
				ObservableEventsHelpers.DisplayNotifyPublish?.Invoke(PluginHelpers.GetEnumMemberValue(telCellResponse.Context.Status) ?? "");
			}
			PluginHelpers.Debug(PluginContext.Log, telCellResponse);
			return telCellResponse;
		}

		public void Dispose()
		{
		}
	}
}
