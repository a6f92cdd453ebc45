/*
 * Holds one column as read from a database schema: its bare name, the SQL type text used in
 * generated DDL, its ordinal position, whether it is part of the primary key and the key's
 * constraint name, a default value and the OleDb type. Fields sort by ordinal. Two fields are
 * equal when their name and type text match, ignoring case, so a column whose type differs counts
 * as a different field.
 */
using System;
using System.Data.OleDb;

namespace DBStructureComparer{
	public class ComparerField : IComparable<ComparerField>,IEquatable<ComparerField>{
		
		private string _name;

		public ComparerField(string name, string type, int ordinal, bool isPartKey, OleDbType oleDbType) {
			this.OleDbType = oleDbType;
			this._name = name;
			this.DataType = type;
			this.Ordinal = ordinal;
			this.IsPartOfKey = isPartKey;
		}
		public ComparerField(string name, string type, int ordinal, bool isPartOfKey, object defaultValue, OleDbType oleDbType):this(name,type,ordinal,isPartOfKey,oleDbType) {
		  this.Default = defaultValue;
		}
		
		/// <summary>
		/// The getter wraps the stored name in square brackets, so Order Date becomes [Order Date]
		/// and can go straight into SQL; the setter stores the name bare.
		/// </summary>
		public string Name {
			get { return "[" + this._name + "]"; }
			set { this._name = value; }
		}
		public string DataType { get; set; }
		public int Ordinal { get; set; }
		public bool IsPartOfKey { get; set; }
    public string IndexName { get; set; }
		public object Default { get; private set; }
		public OleDbType OleDbType { get; private set; }
		
		#region IComparable<ComparerField> Members
		public int CompareTo(ComparerField other) {
			return this.Ordinal.CompareTo(other.Ordinal);
		}
		#endregion
		
		
		#region IEquatable<ComparerField> Members
		
		public bool Equals(ComparerField other) {
			if (StringComparer.CurrentCultureIgnoreCase.Equals(this._name, other._name) && StringComparer.CurrentCultureIgnoreCase.Equals(this.DataType, other.DataType)) {
				return true;
			}
			return false;
		}
		#endregion
		
		public override string ToString() {
			return string.Format("{0} | {1} | {2} | {3} | {4}",this._name,this.DataType,this.IsPartOfKey,this.Ordinal,this.Default);
		}
	}
}
