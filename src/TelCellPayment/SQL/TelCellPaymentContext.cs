/*
 * Provides a LINQ to SQL data context over a SQL Server Compact file that stores TelCell payment
 * orders, plus the Orders entity mapped to its only table. CreateDB builds the file path, creates
 * the process-wide singleton through GetInstance, stores it in PluginHelpers.DB, and creates the
 * database if it does not exist. GetOrder, AddOrder and ChangeOrder query and update the
 * singleton's Orders table. Each of them runs inside ExecuteDatabaseOperation, which takes a
 * per-context lock and turns any failure into a logged, generic exception.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;


using Brarovo.Front.Api.TelCellPaymentPlugin;
using Brarovo.Front.Api.TelCellPaymentPlugin.Json;

using SQLCompact;

namespace Brarovo.Front.Api.TelCellPayment.SQL
{
	public class TelCellPaymentContext : DataContext
	{
		/// <summary>
		/// The file name carries PluginHelpers.VersionDB, so a different version value leads
		/// CreateDB to a different .sdf file.
		/// </summary>
		private static readonly string dbName = $"telcelldb_{PluginHelpers.VersionDB}.sdf";
		private static readonly object _lock = new object();
		/// <summary>
		/// Serializes the database operations run on this context, because a DataContext must not
		/// be used by two threads at once.
		/// </summary>
		private object lockDBContext = new object();

		/// <summary>
		/// Volatile, so the unlocked null check in GetInstance sees a fully published instance.
		/// </summary>
		private static volatile TelCellPaymentContext _instance;


		private static MappingSource mappingSource = new AttributeMappingSource();


		public TelCellPaymentContext( string connection )
			: base( connection, mappingSource )
		{

		}

		public TelCellPaymentContext( IDbConnection connection )
			: base( connection, mappingSource )
		{

		}

		public TelCellPaymentContext( string connection, MappingSource mappingSource )
			: base( connection, mappingSource )
		{

		}

		public TelCellPaymentContext( IDbConnection connection, MappingSource mappingSource )
			: base( connection, mappingSource )
		{

		}

		// Table Order
		public Table<Orders> Orders
		{
			get
			{
				return GetTable<Orders>();
			}
		}


		internal Orders GetOrder(Guid orderId)
		{
			return ExecuteDatabaseOperation(() =>
			{
				PluginContext.Log.Debug("TelCellPaymentContext.GetOrder :: Running.");
				// The query runs on the shared _instance, not on this, so it assumes GetInstance
				// has already been called.
				var res = _instance.Orders.FirstOrDefault(o => o.OrderId == orderId);
				return res;
			});
		}

		internal void ChangeOrder(Guid orderId, TelCellResponse res)
		{
			ExecuteDatabaseOperation(() =>
			{
				PluginContext.Log.Debug("TelCellPaymentContext.ChangeOrder :: Started.");

				var order = _instance.Orders.FirstOrDefault(o => o.OrderId == orderId);
				// A missing order is logged and skipped without throwing, so the caller is not
				// told the update did nothing.
				if (order == null)
				{
					PluginContext.Log.Error($"TelCellPaymentContext.ChangeOrder :: Order {orderId} not found.");
					return;
				}
				order.Buyer = res.Context.Buyer;
				order.BuyerId = res.Context.BuyerId;
				order.Invoice = res.Context.Invoice;
				order.IssueTime = res.Context.IssueTime;
				order.PaidTime = res.Context.PaidTime;
				// Status is stored as its int value in the State column; Sum takes the paid
				// amount.
				order.State = (int)res.Context.Status;
				order.ValidTime = res.Context.ValidTime;
				order.Sum = res.Context.PaidSum;

				// A single SubmitChanges writes every changed column in one update; only
				// properties whose setters saw a different value are sent.
				_instance.SubmitChanges();
				PluginContext.Log.Debug("TelCellPaymentContext.ChangeOrder :: Completed.");
			});
		}

		internal void AddOrder(Guid orderId, bool pre = true)
		{
			ExecuteDatabaseOperation(() =>
			{
				PluginContext.Log.Debug("TelCellPaymentContext.AddOrder :: Started.");
				// Works as an upsert: an unknown id inserts a new row in state NEW, while a known
				// id only refreshes its timestamp and leaves Precheque and State as they are.
				var order = _instance.Orders.FirstOrDefault(id => id.OrderId == orderId);
				if (order == null)
				{
					var newOrder = new Orders
					{
						OrderId = orderId,
						TransactionDateTime = DateTime.Now,
						State = (int)EnumTelCellState.NEW,
						Precheque = pre,
					};

					_instance.Orders.InsertOnSubmit(newOrder);
				}
				else
				{
					order.TransactionDateTime = DateTime.Now;
				}
				_instance.SubmitChanges();
				PluginContext.Log.Debug("TelCellPaymentContext.AddOrder :: Finished.");
			});
		}

		internal T ExecuteDatabaseOperation<T>(Func<T> func)
		{
			try
			{
				lock (lockDBContext)
				{
					// The lock is held for the whole delegate, including SubmitChanges, so the
					// read and the write of one operation are not interleaved with another
					// thread's.
					return func.Invoke();
				}
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(
					$"Database {dbName} operation failed:  {ex.Message}  {ExceptionMessages(ex)}");
				// The caller gets only a message naming the database; the original exception is
				// not attached, so its details exist only in the log line above.
				throw new Exception(@"Database " + dbName + " Error");
			}
		}

		internal void ExecuteDatabaseOperation(Action action)
		{
			try
			{
				lock (lockDBContext)
				{
					action.Invoke();
				}
			}
			catch (Exception ex)
			{
				// Same wrapping as the generic overload, for operations that return nothing.
				PluginContext.Log.Error(
					$"Database {dbName} operation failed: {ex.Message} {ExceptionMessages( ex )}");
				throw new Exception(@"Database " + dbName + " Error");
			}
		}

		private static string ExceptionMessages(Exception ex)
		{
			// Walks the InnerException chain recursively and joins each exception's full text with
			// two spaces.
			if (ex.InnerException != null)
			{
				return ex.ToString() + "  " + ExceptionMessages(ex.InnerException);
			}

			return ex.ToString();
		}

		public static TelCellPaymentContext GetInstance( string connection )
		{
			// Double-checked locking: the outer check avoids the lock once the instance exists,
			// and the inner check stops two threads from both creating one. After the first call
			// the connection argument is ignored.
			if (_instance == null)
			{
				lock (_lock)
				{
					if (_instance == null)
					{
						_instance = new TelCellPaymentContext(connection);
					}
				}
			}
			return _instance;
		}

		public static void CreateDB()
		{
			// On a 32-bit process under 64-bit Windows, a path under system32 is redirected to
			// SysWOW64 before the folder is created.
			var source = SQL40.EnsureStoragePath( PluginContext.Integration.GetDataStorageDirectoryPath() );
			Directory.CreateDirectory( source );
			source = Path.Combine( source, dbName );
			PluginContext.Log.Info( $"Database path : {source}" );
			// The connection string sets read-write mode, a 2048 MB size limit, a 300000 ms lock
			// timeout and a flush interval of 1 for the CE provider.
			PluginHelpers.DB = GetInstance( @"Persist Security Info = False; Data Source = """ + source + @"""; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1" );
			try
			{
				if (!PluginHelpers.DB.DatabaseExists())
				{
					// CreateDatabase builds the schema from the attribute mapping, so the Orders
					// columns come from the Column attributes below.
					PluginHelpers.DB.CreateDatabase();
					PluginHelpers.DB.SubmitChanges();
					PluginContext.Log.Info("Database " + dbName + " v." + PluginHelpers.VersionDB + " not found and created successful.");
				}

				PluginContext.Log.Info("Database found. Connection successful.");
			}
			catch (Exception ex)
			{
				// Any failure while checking for or creating the database is rethrown as
				// CannotCreateEntityException with only the message kept; a failure in GetInstance
				// itself happens before this try block.
				throw new CannotCreateEntityException(ex.Message);
			}
		}
	}

	/// <summary>
	/// Row type for the Orders table. Each setter raises PropertyChanging before assigning and
	/// PropertyChanged after, and only when the value differs, which LINQ to SQL uses to track
	/// changed columns for SubmitChanges.
	/// </summary>
	[Table(Name = "Orders")]
	public class Orders : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// One shared instance with an empty property name is reused for every PropertyChanging
		/// event.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs =
			new PropertyChangingEventArgs(String.Empty);

		private Guid _OrderId;

		private DateTime _TransactionDateTime;

		private string _Invoice;

		private string _Buyer;

		private string _BuyerId;

		private DateTime? _IssueTime;

		private DateTime? _ValidTime;

		private decimal? _Sum;

		private DateTime? _PaidTime;

		private int _State;

		private bool? _Precheque;


		public Orders()
		{
		}

		/// <summary>
		/// OrderId is the primary key, so AddOrder's lookup by id decides whether it inserts a row
		/// or updates an existing one.
		/// </summary>
		[Column(Storage = "_OrderId", DbType = "UniqueIdentifier NOT NULL", IsPrimaryKey = true)]
		public Guid OrderId
		{
			get
			{
				return this._OrderId;
			}
			set
			{
				if (this._OrderId != value)
				{
					this.SendPropertyChanging();
					this._OrderId = value;
					this.SendPropertyChanged("OrderId");
				}
			}
		}

		[Column(Storage = "_TransactionDateTime", DbType = "DateTime NOT NULL")]
		public DateTime TransactionDateTime
		{
			get
			{
				return this._TransactionDateTime;
			}
			set
			{
				if (this._TransactionDateTime != value)
				{
					this.SendPropertyChanging();
					this._TransactionDateTime = value;
					this.SendPropertyChanged("TransactionDateTime");
				}
			}
		}

		[Column( Storage = "_Invoice", DbType = "NVarChar(20)" )]
		public string Invoice
		{
			get
			{
				return this._Invoice;
			}
			set
			{
				if( this._Invoice != value )
				{
					this.SendPropertyChanging();
					this._Invoice = value;
					this.SendPropertyChanged("Invoice");
				}
			}
		}

		[Column( Storage = "_Buyer", DbType = "NVarChar(90)" )]
		public string Buyer
		{
			get
			{
				return this._Buyer;
			}
			set
			{
				if( this._Buyer != value )
				{
					this.SendPropertyChanging();
					this._Buyer = value;
					this.SendPropertyChanged("Buyer");
				}
			}
		}

		[Column( Storage = "_BuyerId", DbType = "NVarChar(20)" )]
		public string BuyerId
		{
			get
			{
				return this._BuyerId;
			}
			set
			{
				if( this._BuyerId != value )
				{
					this.SendPropertyChanging();
					this._BuyerId = value;
					this.SendPropertyChanged("BuyerId");
				}
			}
		}

		[Column(Storage = "_IssueTime", DbType = "DateTime")]
		public DateTime? IssueTime
		{
			get
			{
				return this._IssueTime;
			}
			set
			{
				if (this._IssueTime != value)
				{
					this.SendPropertyChanging();
					this._IssueTime = value;
					this.SendPropertyChanged("IssueTime");
				}
			}
		}

		[Column(Storage = "_ValidTime", DbType = "DateTime")]
		public DateTime? ValidTime
		{
			get
			{
				return this._ValidTime;
			}
			set
			{
				if (this._ValidTime != value)
				{
					this.SendPropertyChanging();
					this._ValidTime = value;
					this.SendPropertyChanged("ValidTime");
				}
			}
		}

		[Column(Storage = "_Sum", DbType = "Decimal(18,2)")]
		public decimal? Sum
		{
			get
			{
				return this._Sum;
			}
			set
			{
				if (this._Sum != value)
				{
					this.SendPropertyChanging();
					this._Sum = value;
					this.SendPropertyChanged("Sum");
				}
			}
		}

		[Column(Storage = "_PaidTime", DbType = "DateTime")]
		public DateTime? PaidTime
		{
			get
			{
				return this._PaidTime;
			}
			set
			{
				if (this._PaidTime != value)
				{
					this.SendPropertyChanging();
					this._PaidTime = value;
					this.SendPropertyChanged("PaidTime");
				}
			}
		}

		[Column(Storage = "_State", DbType = "Int NOT NULL")]
		public int State
		{
			get
			{
				return this._State;
			}
			set
			{
				if (this._State != value)
				{
					this.SendPropertyChanging();
					this._State = value;
					this.SendPropertyChanged("State");
				}
			}
		}

		[Column(Storage = "_Precheque", DbType = "Bit")]
		public bool? Precheque
		{
			get
			{
				return this._Precheque;
			}
			set
			{
				if (this._Precheque != value)
				{
					this.SendPropertyChanging();
					this._Precheque = value;
					this.SendPropertyChanged("Precheque");
				}
			}
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raised before a field changes, so the data context can record the original values.
		/// </summary>
		protected virtual void SendPropertyChanging()
		{
			if (PropertyChanging != null)
			{
				PropertyChanging(this, emptyChangingEventArgs);
			}
		}

		protected virtual void SendPropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
