// Stand-in for the maker's Dial.Data.OleDatabases command parameters: a named value that OleDatabaseCommand binds where the name stands in its SQL.
using System.Collections.Generic;
using System.Data.OleDb;

namespace Dial.Data.OleDatabases {
	public class OleDatabaseCommandParameter {
		public OleDatabaseCommandParameter(string name, OleDbType type, object value) {
			this.Name = name;
			this.Type = type;
			this.Value = value;
		}
		public string Name { get; private set; }
		public OleDbType Type { get; private set; }
		public object Value { get; private set; }
	}

	public class OleDatabaseCommandParameterCollection<T> : List<T> where T : OleDatabaseCommandParameter {
	}
}
