/*
 * Holds the SilentPay flag that CanPaySilently reads back from JSON custom data.
 */
using System;

namespace Brarovo.Front.Api.TelCellPaymentPlugin
{
	[Serializable]
	public class PaymentAdditionalData
	{
		public bool SilentPay { get; set; }
	}
}
