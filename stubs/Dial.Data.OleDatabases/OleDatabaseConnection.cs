// Stand-in for the maker's Dial.Data.OleDatabases.OleDatabaseConnection, a connection to an Access database over OLE DB:
// here a SQLite file through Mono.Data.Sqlite. A SQLite file has no password: the password is not checked.
using System;
using System.Data;
using System.Data.OleDb;
using Mono.Data.Sqlite;

namespace Dial.Data.OleDatabases {
	public class OleDatabaseConnection {
		static OleDatabaseConnection() {
			// Mono leaves OleDbSchemaGuid's fields at Guid.Empty, so that the rowsets can't be told apart: give the four served their OLE DB values.
			string[,] guids = { { "Tables", "c8b52229" }, { "Columns", "c8b52214" }, { "Primary_Keys", "c8b522c5" }, { "Foreign_Keys", "c8b522c4" } };
			for (int i = 0; i < guids.GetLength(0); i++) {
				var field = typeof(OleDbSchemaGuid).GetField(guids[i, 0]);
				if ((Guid)field.GetValue(null) == Guid.Empty) {
					field.SetValue(null, new Guid(guids[i, 1] + "-5cf3-11ce-ade5-00aa0044773d"));
				}
			}
		}

		public OleDatabaseConnection(string path, string password) {
			this.Reference = new SqliteConnection("Data Source=" + path);
		}

		public SqliteConnection Reference { get; private set; }
		public ConnectionState State {
			get { return this.Reference.State; }
		}

		public void Open() {
			if (this.State != ConnectionState.Open) {
				this.Reference.Open();
			}
		}
		public void Close() {
			this.Reference.Close();
		}
	}
}
