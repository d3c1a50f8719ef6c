/*
 * Maps one row of the payment queue table to an object for LINQ to SQL. Each row is keyed by an
 * order id and holds the request and response as bytes, a counter, an expiry time and a state
 * stored as a nullable int. Every setter raises PropertyChanging before it writes and
 * PropertyChanged after, and only when the new value differs. This lets the owning DataContext
 * track just the columns that really changed.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using Brarovo.Front.Api.TelCellPaymentPlugin;
using Brarovo.Front.Api.TelCellPaymentPlugin.Json;
using Brarovo.Front.Api.TelCellPaymentPlugin.Properties;

namespace Brarovo.Front.Api.TelCellPayment.SQL
{
    /// <summary>
    /// A TableAttribute without a Name maps the class to a table with the class name, here Queue.
    /// </summary>
    [Table]
    public class Queue : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private Guid _OrderId;
        private Binary _Request;
        private Binary _Response;
        private int? _Counter;
        private DateTime _Timeout;
        private int? _State;

        public Queue()
        {
        }

        /// <summary>
        /// The primary key. Every TelCellQueue lookup finds a row by this id, and the DataContext
        /// identity cache keys entities on it.
        /// </summary>
        [Column(Storage = "_OrderId", DbType = "UniqueIdentifier NOT NULL", IsPrimaryKey = true)]
        public Guid OrderId
        {
            get => this._OrderId;
            set
            {
                if (_OrderId != value)
                {
                    this.SendPropertyChanging();
                    this._OrderId = value;
                    this.SendPropertyChanged("OrderId");
                }
            }
        }

        /// <summary>
        /// UpdateCheck.Never leaves this Image column out of the optimistic-concurrency WHERE
        /// clause that LINQ to SQL builds on update, since Image values cannot be compared in SQL.
        /// Binary's != compares contents, so assigning equal bytes raises no events.
        /// </summary>
        [Column(Storage = "_Request", DbType = "Image", CanBeNull = true, UpdateCheck = UpdateCheck.Never)]
        public Binary Request
        {
            get => this._Request;
            set
            {
                if (this._Request != value)
                {
                    this.SendPropertyChanging();
                    this._Request = value;
                    this.SendPropertyChanged("Request");
                }
            }
        }

        [Column(Storage = "_Response", DbType = "Image", CanBeNull = true, UpdateCheck = UpdateCheck.Never)]
        public Binary Response
        {
            get => this._Response;
            set
            {
                if (_Response != value)
                {
                    SendPropertyChanging();
                    _Response = value;
                    SendPropertyChanged("Response");
                }
            }
        }

        /// <summary>
        /// Holds the count that UpdateLastResponse stores next to the response. A null here is read
        /// back as 0 by GetLastResponse.
        /// </summary>
        [Column(Storage = "_Counter", DbType = "Int")]
        public int? Counter
        {
            get => this._Counter;
            set
            {
                if (this._Counter != value)
                {
                    this.SendPropertyChanging();
                    this._Counter = value;
                    this.SendPropertyChanged("Counter");
                }
            }
        }

        /// <summary>
        /// NOT NULL. Rows whose Timeout has passed stop counting as active in TelCellQueue and
        /// become eligible for deletion.
        /// </summary>
        [Column(Storage = "_Timeout", DbType = "DateTime NOT NULL")]
        public DateTime Timeout
        {
            get => _Timeout;
            set
            {
                if (_Timeout != value)
                {
                    SendPropertyChanging();
                    _Timeout = value;
                    SendPropertyChanged("Timeout");
                }
            }
        }

        /// <summary>
        /// Holds an EnumTelCellSendingState cast to int. TelCellQueue filters and casts on this
        /// value.
        /// </summary>
        [Column(Storage = "_State", DbType = "Int")]
        public int? State
        {
            get => _State;
            set
            {
                if (_State != value)
                {
                    SendPropertyChanging();
                    _State = value;
                    SendPropertyChanged("State");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Must fire before the field is assigned. LINQ to SQL change tracking snapshots the
        /// original entity on the first PropertyChanging, so firing it late would lose the old
        /// values.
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

        /// <summary>
        /// One shared instance with an empty property name, reused for every change notification
        /// because it carries no per-call data.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
    }
}
