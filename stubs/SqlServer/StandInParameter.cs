// A plain stand-in for Microsoft SQL Server and the ERP database, for running the reports here;
// it holds no business rows. This file: command parameters and their collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace SqlServer.StandIn
{
    /// <summary>A parameter of a stand-in command.</summary>
    public sealed class StandInParameter : DbParameter
    {
        public StandInParameter()
        {
            ResetDbType();
            Direction = ParameterDirection.Input;
        }

        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override int Size { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        /// <summary>
        /// Setting Value here leaves DbType and Size as they were; SqlParameter infers both from
        /// the value unless they were set.
        /// </summary>
        public override object Value { get; set; }
        public override string ParameterName { get; set; } = string.Empty;
        public override string SourceColumn { get; set; } = string.Empty;

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }
    }

    /// <summary>The parameters of a stand-in command; names are compared without case.</summary>
    public sealed class StandInParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> _items = new List<DbParameter>();
        private readonly object _syncRoot = new object();

        #region DbParameterCollection

        public override int Count { get { return _items.Count; } }
        public override object SyncRoot { get { return _syncRoot; } }
        public override void Clear() { _items.Clear(); }
        public override bool Contains(object value) { return IndexOf(value) >= 0; }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
        public override int IndexOf(object value) { return _items.IndexOf(value as DbParameter); }
        public override void Insert(int index, object value) { _items.Insert(index, Cast(value)); }
        /// <summary>
        /// A parameter not in the list is silently ignored here, whereas SqlParameterCollection
        /// throws ArgumentException.
        /// </summary>
        public override void Remove(object value) { _items.Remove(value as DbParameter); }
        public override void RemoveAt(int index) { _items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { _items.RemoveAt(Find(parameterName)); }
        protected override DbParameter GetParameter(int index) { return _items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return _items[Find(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { _items[index] = Cast(value); }
        protected override void SetParameter(string parameterName, DbParameter value) { _items[Find(parameterName)] = Cast(value); }

        public override int Add(object value)
        {
            // Any DbParameter is taken, null gives InvalidCastException, and a parameter may sit
            // in several collections; SqlParameterCollection takes only SqlParameter, throws
            // ArgumentNullException on null and rejects one another collection holds.
            _items.Add(Cast(value));
            return _items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
            {
                Add(value);
            }
        }

        public override int IndexOf(string parameterName)
        {
            return _items.FindIndex(delegate(DbParameter p) { return string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase); });
        }

        #endregion

        private int Find(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
            {
                throw new IndexOutOfRangeException("No parameter named " + parameterName + ".");
            }
            return index;
        }

        private static DbParameter Cast(object value)
        {
            DbParameter parameter = value as DbParameter;
            if (parameter == null)
            {
                throw new InvalidCastException("The collection accepts only DbParameter objects.");
            }
            return parameter;
        }
    }
}
