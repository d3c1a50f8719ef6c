/*
 * A LINQ to SQL DataContext over a SQL Server Compact file that queues payment requests per order.
 * CreateDB must run first: it builds the single shared instance through GetInstance, stores it in
 * PluginHelpers.DBQueue and creates the schema if it is missing. AddInQueue inserts or overwrites
 * a row with a request string, a state and an expiry of now plus PrechequeTimeOutMin. ChangeStatus
 * moves rows between states, GetLastResponse and UpdateLastResponse keep the latest JSON response
 * with a counter, and DeleteAllFinished purges finished or expired rows. Every operation queries
 * the static _instance inside ExecuteDatabaseOperation, which serializes calls on one lock and
 * turns any failure into a logged generic exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TelCellPaymentPlugin.PaymentClass;
using Brarovo.Front.Api.TelCellPaymentPlugin;
using Brarovo.Front.Api.TelCellPaymentPlugin.Json;
using Brarovo.Front.Api.TelCellPaymentPlugin.Properties;
using SQLCompact;
using EnumTelCellSendingState = Brarovo.Front.Api.TelCellPaymentPlugin.EnumTelCellSendingState;
using PluginHelpers = Brarovo.Front.Api.TelCellPaymentPlugin.PluginHelpers;

namespace Brarovo.Front.Api.TelCellPayment.SQL
{
    public class TelCellQueue : DataContext
    {
        /// <summary>
        /// The constructors without a MappingSource pass the static AttributeMappingSource, so the
        /// mapping comes from the attributes on Queue.
        /// </summary>
        public TelCellQueue(string connection) : base(connection, mappingSource)
        {
        }

        public TelCellQueue(IDbConnection connection) : base(connection, mappingSource)
        {
        }

        public TelCellQueue(string connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }

        public TelCellQueue(IDbConnection connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }

        /// <summary>
        /// GetTable returns the context's own table object for Queue on every access.
        /// </summary>
        public Table<Queue> Queue => GetTable<Queue>();

        /// <summary>
        /// Decodes the stored Response bytes as UTF-8 JSON. It returns them with Counter, or 0 when
        /// Counter is null. A missing row or missing response yields a fresh TelCellResponse and 0,
        /// so callers never get null.
        /// </summary>
        internal (TelCellResponse, int) GetLastResponse(Guid orderId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                Queue query = _instance.Queue.FirstOrDefault(o => o.OrderId == orderId);
                if (query?.Response != null)
                {
                    TelCellResponse response =
                        JsonConvert.DeserializeObject<TelCellResponse>(Encoding.UTF8.GetString(query.Response.ToArray()));
                    return (response, query?.Counter ?? 0);
                }

                return (new TelCellResponse(), 0);
            });
        }

        /// <summary>
        /// A missing row is ignored silently. Because count defaults to 0, calling this without a
        /// count resets the counter.
        /// </summary>
        internal void UpdateLastResponse(Guid orderId, TelCellResponse lastResponse, int count = 0)
        {
            ExecuteDatabaseOperation(() =>
            {
                Queue q = _instance.Queue.FirstOrDefault(o => o.OrderId == orderId);
                if (q == null)
                {
                    return;
                }

                q.Response = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(lastResponse));
                q.Counter = count;
                _instance.SubmitChanges();
            });
        }

        internal void DeleteAllFinished()
        {
            ExecuteDatabaseOperation(() =>
            {
                PluginContext.Log.Debug("TelCellQueue.DeleteAllFinished :: Started.");
                // Uses the same predicate as GetQueueFinished. Comparing with local DateTime.Now
                // matches how AddInQueue sets Timeout.
                IQueryable<Queue> q = _instance.Queue.Where(s => s.State == (int)EnumTelCellSendingState.Finished || s.Timeout < DateTime.Now);
                _instance.Queue.DeleteAllOnSubmit(q);
                _instance.SubmitChanges();
                PluginContext.Log.Debug("TelCellQueue.DeleteAllFinished :: All finished and timed out orders removed from queue.");
            });
        }

        /// <summary>
        /// Does nothing and logs nothing when the order is absent.
        /// </summary>
        internal void DeleteFromQueue(Guid orderId)
        {
            ExecuteDatabaseOperation(() =>
            {
                Queue q = _instance.Queue.FirstOrDefault(i => i.OrderId == orderId);
                if (q != null)
                {
                    _instance.Queue.DeleteOnSubmit(q);
                    _instance.SubmitChanges();
                    PluginContext.Log.Debug($"TelCellQueue.DeleteFromQueue :: Order {orderId} removed from queue.");
                }
            });
        }

        internal bool FindOrderInQueue(Guid orderId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                // True only for a row that exists, is in state New or Recieved, and has not
                // expired. For example, a New row whose Timeout was five minutes ago returns
                // false.
                Queue q = _instance.Queue.FirstOrDefault(o =>
                    o.OrderId == orderId && (o.State == (int)EnumTelCellSendingState.New || o.State == (int)EnumTelCellSendingState.Recieved) && o.Timeout > DateTime.Now);
                return q != null;
            });
        }

        /// <summary>
        /// Works as an upsert keyed by orderId. Only the Cancel kind requires the order and its
        /// invoice to exist. A kind not handled by the switch leaves str empty, so Request is
        /// stored as zero bytes.
        /// </summary>
        internal void AddInQueue(Guid orderId, EnumTelCellSending state,
            EnumTelCellSendingState enumTelCellSendingState = EnumTelCellSendingState.New)
        {

            ExecuteDatabaseOperation(() =>
            {
                PluginContext.Log.Debug($"TelCellQueue.AddInQueue ({state}) :: Started.");
                Orders order = PluginHelpers.DB.GetOrder(orderId);
                if (state == EnumTelCellSending.Cancel)
                {
                    if (order == null)
                    {
                        // These exceptions are caught by ExecuteDatabaseOperation and replaced
                        // with its generic database error, so the caller never sees an
                        // ArgumentNullException.
                        throw new ArgumentNullException(nameof(orderId), "Notfound order.");
                    }

                    if (order?.Invoice == null)
                    {
                        throw new ArgumentNullException(nameof(orderId), "Invoice not found in order.");
                    }
                }
                
                // The GetPaymentStatus helper builds the request text for this order, and the
                // switch below picks which form to use.
                GetPaymentStatus st = new GetPaymentStatus(orderId, "");
                Queue q = _instance.Queue.FirstOrDefault(o => o.OrderId == orderId);
                string str = string.Empty;
                switch (state)
                {
                    case EnumTelCellSending.Bill:
                        str = st.ToStringBillCheque();
                        break;
                    case EnumTelCellSending.Reject:
                        str = st.ToStringClearBill();
                        break;
                    case EnumTelCellSending.Cancel:
                        str = st.ToStringCancelBill();
                        break;
                }

                if (q == null)
                {
                    Queue newQueue = new Queue
                    {
                        OrderId = orderId,
                        State = (int)enumTelCellSendingState,
                        Timeout = DateTime.Now.AddMinutes(PluginHelpers.Config.PrechequeTimeOutMin),
                        Request = Encoding.UTF8.GetBytes(str)
                    };

                    _instance.Queue.InsertOnSubmit(newQueue);
                }
                else
                {
                    // When the row already exists, State, Request and Timeout are overwritten,
                    // while Response and Counter keep their earlier values.
                    PluginContext.Log.Debug($"TelCellQueue.AddInQueue ({state}) :: Found guid {orderId} in queue with status {(EnumTelCellSendingState)q.State.Value}.");
                    q.State = (int) enumTelCellSendingState;
                    q.Request = Encoding.UTF8.GetBytes(str);
                    q.Timeout = DateTime.Now.AddMinutes(PluginHelpers.Config.PrechequeTimeOutMin);
                }

                // One SubmitChanges commits either the insert or the update.
                _instance.SubmitChanges();
                PluginContext.Log.Debug($"TelCellQueue.AddInQueue ({state}) :: Finished.");
            });
        }

        /// <summary>
        /// True when the table has at least one row of any state. All rows are loaded into memory
        /// to decide this.
        /// </summary>
        public bool GetAllQueue()
        {
            return ExecuteDatabaseOperation(() =>
            {
                List<Queue> findQueues = _instance.Queue.ToList();
                if (findQueues.Any())
                {
                    return true;
                }

                return false;
            });
        }

        public List<QueueClass> GetQueueFinished()
        {
            return ExecuteDatabaseOperation(() =>
            {
                // ToList runs the filter in the database. The UTF-8 decoding and enum cast in the
                // select then run in memory.
                return (from grouping in _instance.Queue.Where(g => g.State == (int)EnumTelCellSendingState.Finished || g.Timeout < DateTime.Now).ToList()
                    select new QueueClass
                    {
                        OrderId = grouping.OrderId,
                        RequestString = Encoding.UTF8.GetString(grouping.Request.ToArray()),
                        State = (EnumTelCellSendingState)grouping.State.Value,
                        TimeOut = grouping.Timeout
                    }).ToList();
            });
        }
        /// <summary>
        /// Returns every Recieved row whatever its Timeout, so expired ones are included.
        /// </summary>
        public List<QueueClass> GetQueueRecieved()
        {
            return ExecuteDatabaseOperation(() =>
            {
                return (from grouping in _instance.Queue.Where(g => g.State == (int)EnumTelCellSendingState.Recieved).ToList()
                    select new QueueClass
                    {
                        OrderId = grouping.OrderId,
                        RequestString = Encoding.UTF8.GetString(grouping.Request.ToArray()),
                        State = (EnumTelCellSendingState)grouping.State.Value,
                        TimeOut = grouping.Timeout
                    }).ToList();
            });
        }
        /// <summary>
        /// The state searched for depends on RestaurantMode: Recieved when it is on, NewManual when
        /// it is off. Returns null when no row matches.
        /// </summary>
        public QueueClass GetQueueRecievedByOrderId(Guid orderId)
        {
            return ExecuteDatabaseOperation(() =>
            {
                Queue grouping = PluginHelpers.Config.RestaurantMode
                    ? _instance.Queue.FirstOrDefault(ga => ga.OrderId == orderId && ga.State == (int)EnumTelCellSendingState.Recieved)
                    : _instance.Queue.FirstOrDefault(ga => ga.OrderId == orderId && ga.State == (int)EnumTelCellSendingState.NewManual);

                if (grouping != null)
                {
                    return new QueueClass
                    {
                        OrderId = grouping.OrderId,
                        RequestString = Encoding.UTF8.GetString(grouping.Request.ToArray()),
                        State = (EnumTelCellSendingState)grouping.State.Value,
                        TimeOut = grouping.Timeout
                    };
                }

                return null;
            });
        }

        /// <summary>
        /// Returns every New row whatever its Timeout.
        /// </summary>
        public List<QueueClass> GetQueueNew()
        {
            return ExecuteDatabaseOperation(() =>
            {
                return (from grouping in _instance.Queue.Where(g => g.State == (int)EnumTelCellSendingState.New).ToList()
                    select new QueueClass
                    {
                        OrderId = grouping.OrderId,
                        RequestString = Encoding.UTF8.GetString(grouping.Request.ToArray()),
                        State = (EnumTelCellSendingState)grouping.State.Value,
                        TimeOut = grouping.Timeout
                    }).ToList();
            });
        }


        /// <summary>
        /// A missing order is logged as an error and no exception is thrown. Timeout is replaced
        /// only when dt is given and is otherwise kept.
        /// </summary>
        public void ChangeStatus(Guid orderId, EnumTelCellSendingState type, DateTime? dt = null)
        {
            ExecuteDatabaseOperation(() =>
            {
                Queue q = _instance.Queue.FirstOrDefault(o => o.OrderId == orderId);
                if (q == null)
                {
                    PluginContext.Log.Error($"TelCellQueue.ChangeStatus :: Order {orderId} not found.");
                    return;
                }
                PluginContext.Log.Debug($"TelCellQueue.ChangeStatus :: Guid {orderId} status before {(EnumTelCellSendingState)q.State.Value}.");
                q.State = (int) type;
                if (dt != null)
                {
                    q.Timeout = dt.Value;
                }

                _instance.SubmitChanges();
                PluginContext.Log.Info($"TelCellQueue.ChangeStatus :: Guid {orderId} status after {(EnumTelCellSendingState)q.State.Value}.");
            });
        }

        /// <summary>
        /// The file name carries VersionDB. For "006" it is telcellqueue_006.sdf, so a new version
        /// opens and creates a separate file.
        /// </summary>
        private static readonly string dbName = $"telcellqueue_{PluginHelpers.VersionDB}.sdf";
        /// <summary>
        /// Guards only the creation of the singleton in GetInstance.
        /// </summary>
        private static readonly object _lock = new object();
        private static MappingSource mappingSource = new AttributeMappingSource();
        /// <summary>
        /// Volatile so the unlocked first check in GetInstance sees a fully published instance.
        /// </summary>
        private static volatile TelCellQueue _instance;
        /// <summary>
        /// Per-instance lock that serializes every database operation. Since one instance is
        /// shared, this serializes them across the plugin.
        /// </summary>
        private readonly object lockDBContext = new object();

        /// <summary>
        /// Resolves and creates the storage directory, then opens the shared context and creates
        /// the database schema on first use. Any failure during the existence check or creation is
        /// rethrown as CannotCreateEntityException carrying only the message.
        /// </summary>
        public static void CreateDB()
        {
            var dataStorage = PluginContext.Integration.GetDataStorageDirectoryPath();
            string storagePath = SQL40.EnsureStoragePath(dataStorage);

            Directory.CreateDirectory(storagePath);

            var dbPath = Path.Combine(storagePath, dbName);
            PluginContext.Log.Info("Database path : " + dbPath);
            // Data Source is quoted so that a path containing spaces stays one value. GetInstance
            // keeps the first connection string it receives, so a later call with another path
            // reuses the first database.
            PluginHelpers.DBQueue = GetInstance($"Persist Security Info = False; Data Source = \"{dbPath}\"; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1");
            try
            {
                if (!PluginHelpers.DBQueue.DatabaseExists())
                {
                    PluginHelpers.DBQueue.CreateDatabase();
                    PluginHelpers.DBQueue.SubmitChanges();
                    PluginContext.Log.Info($"Database {dbName} v.{PluginHelpers.VersionDB} not found and created successful.");
                }

                PluginContext.Log.Info("Database found. Connection successful.");
            }
            catch (Exception e)
            {
                throw new CannotCreateEntityException(e.Message);
            }
        }

        /// <summary>
        /// The lock sits inside the try, so it is released before the catch logs. The full
        /// exception chain goes to the log, while the thrown Exception holds only the database name
        /// and no inner exception.
        /// </summary>
        internal T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            try
            {
                lock (lockDBContext)
                {
                    return func();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(
                    $"Database {dbName} operation failed:  {ex.Message}  {ExceptionMessages(ex)}");
                throw new Exception($"Database {dbName} Error");
            }
        }


        /// <summary>
        /// The Action counterpart of the generic overload, with the same locking, logging and
        /// replacement of the exception.
        /// </summary>
        internal void ExecuteDatabaseOperation(Action action)
        {
            try
            {
                lock (lockDBContext)
                {
                    action();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(
                    $"Database {dbName} operation failed: {ex.Message} {ExceptionMessages(ex)}");
                throw new Exception($"Database {dbName} Error");
            }
        }

        /// <summary>
        /// Builds the text recursively from each exception's ToString. For A wrapping B the result
        /// is A.ToString(), two spaces, then B.ToString().
        /// </summary>
        private static string ExceptionMessages(Exception ex)
        {
            if (ex.InnerException == null) return ex.ToString();
            return $"{ex}  {ExceptionMessages(ex.InnerException)}";
        }

        /// <summary>
        /// Double-checked locking. The connection argument is used only when the instance is first
        /// created, and every later call returns that same instance.
        /// </summary>
        public static TelCellQueue GetInstance(string connection)
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new TelCellQueue(connection);
                    }
                }
            }

            return _instance;
        }
    }
}
