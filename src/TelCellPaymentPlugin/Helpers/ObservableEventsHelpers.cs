/*
 * Holds two Rx subjects, one of bool and one of string, shared across the process. Each Publish
 * delegate calls OnNext on its subject, which reaches the observers currently subscribed to the
 * matching Changed observable. A Subject replays nothing, so later subscribers miss earlier
 * values.
 */
using System;
using System.Reactive.Subjects;

namespace Brarovo.Front.Api.TelCellPaymentPlugin.Helpers
{
    /// <summary> События плагина: пауза фоновой проверки и сообщения на экран </summary>
    public static class ObservableEventsHelpers
    {
        private static readonly Subject<bool> timerBlocker = new Subject<bool>();
        private static readonly Subject<string> displayNotify = new Subject<string>();

        public static IObservable<bool> TimerBlockerChanged => timerBlocker;

        public static readonly Action<bool> TimerBlockerPublish = timerBlocker.OnNext;

        public static IObservable<string> DisplayNotifyChanged => displayNotify;

        public static readonly Action<string> DisplayNotifyPublish = displayNotify.OnNext;
    }
}
