/*
 * Checks what starting the plug-in leaves behind and the rules of the two local stores it opens,
 * one for orders and one for queued requests. The constructor creates the plug-in once after the
 * host is installed, so the database files, the licence warning in the log and the loaded config
 * already exist when a test runs. The queue tests add entries, read them back, and then mark them
 * finished or move their timeout into the past to see when the queue stops reporting them.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.TelCellPaymentPlugin;
using Brarovo.Front.Api.TelCellPaymentPlugin.Json;
using Xunit;

namespace TelCellPaymentPlugin.Tests
{
    [Collection("host")]
    public class StartAndStorageTests
    {
        public StartAndStorageTests() => _ = TestHost.Plugin;

        [Fact]
        public void StartCreatesBothDatabasesAndStopsAtTheRefusedLicence()
        {
            string folder = TestHost.Host.GetDataStorageDirectoryPath();
            // Both database files sit in the host's data folder under these exact names.
            Assert.True(File.Exists(Path.Combine(folder, "telcelldb_006.sdf")));
            Assert.True(File.Exists(Path.Combine(folder, "telcellqueue_006.sdf")));
            Assert.Contains(TestHost.Host.Log.Lines, l => l.Contains("[WARN]") && l.Contains("No licence"));
            Assert.NotNull(PluginHelpers.Config);

            // Disposed after the refused licence: no UI dispatcher of its own to shut down.
            new Brarovo.Front.Api.TelCellPaymentPlugin.TelCellPaymentPlugin().Dispose();
        }

        [Fact]
        public void QueueEntryLivesUntilFinishedOrTimedOut()
        {
            Guid orderId = Guid.NewGuid();
            PluginHelpers.DB.AddOrder(orderId);
            // A newly added order starts in state 0.
            Assert.Equal(0, PluginHelpers.DB.GetOrder(orderId).State);

            PluginHelpers.DBQueue.AddInQueue(orderId, EnumTelCellSending.Bill);
            Assert.True(PluginHelpers.DBQueue.FindOrderInQueue(orderId));
            // A queued Bill entry carries the check_bill request string.
            Assert.Contains(PluginHelpers.DBQueue.GetQueueNew(), q => q.OrderId == orderId && q.RequestString.Contains("check_bill:issuer"));

            // No answer stored yet, then the stored answer and its counter.
            Assert.Null(PluginHelpers.DBQueue.GetLastResponse(orderId).Item1.Context);
            // Stores the answer with counter 3; the LINQ to SQL refresh with
            // OverwriteCurrentValues reloads the queue rows so the next read sees the stored
            // values, not cached ones.
            PluginHelpers.DBQueue.UpdateLastResponse(orderId, new TelCellResponse { ErrorCode = "E0007" }, 3);
            PluginHelpers.DBQueue.Refresh(System.Data.Linq.RefreshMode.OverwriteCurrentValues, PluginHelpers.DBQueue.Queue);
            var (response, counter) = PluginHelpers.DBQueue.GetLastResponse(orderId);
            Assert.Equal(("E0007", 3), (response.ErrorCode, counter));

            PluginHelpers.DBQueue.ChangeStatus(orderId, EnumTelCellSendingState.Finished);
            // A finished entry is no longer reported but stays in the table until
            // DeleteAllFinished.
            Assert.False(PluginHelpers.DBQueue.FindOrderInQueue(orderId));
            PluginHelpers.DBQueue.DeleteAllFinished();
            Assert.False(PluginHelpers.DBQueue.Queue.Any(q => q.OrderId == orderId));

            Guid timedOut = Guid.NewGuid();
            PluginHelpers.DBQueue.AddInQueue(timedOut, EnumTelCellSending.Bill);
            // A timeout in the past, once submitted, hides an entry that was never finished.
            PluginHelpers.DBQueue.Queue.Single(q => q.OrderId == timedOut).Timeout = DateTime.Now.AddMinutes(-1);
            PluginHelpers.DBQueue.SubmitChanges();
            Assert.False(PluginHelpers.DBQueue.FindOrderInQueue(timedOut));
        }

        [Fact]
        public void CancelNeedsAnOrderWithAnInvoice()
        {
            Guid orderId = Guid.NewGuid();
            // Cancel throws both for an unknown order and for a known order with no invoice, and
            // leaves no queue entry.
            Assert.ThrowsAny<Exception>(() => PluginHelpers.DBQueue.AddInQueue(orderId, EnumTelCellSending.Cancel));
            PluginHelpers.DB.AddOrder(orderId);
            Assert.ThrowsAny<Exception>(() => PluginHelpers.DBQueue.AddInQueue(orderId, EnumTelCellSending.Cancel));
            Assert.False(PluginHelpers.DBQueue.FindOrderInQueue(orderId));
        }
    }
}
