// Stand-in for the maker's Dial.Data.OleDatabases.OleDatabaseCommand, which runs a statement on an Access database:
// here on a SQLite file. The Jet forms that SQLite lacks (ALTER TABLE ... ADD CONSTRAINT, DROP CONSTRAINT, ALTER COLUMN) are carried out
// by rebuilding the table from its edited CREATE statement, as SQLite's documentation describes for such schema changes.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Dial.Data.OleDatabases {
	public class OleDatabaseCommand : IDisposable {
		private static readonly Regex AlterTable = new Regex(@"^\s*ALTER\s+TABLE\s+\[(.+?)\]\s+(ADD\s+CONSTRAINT|DROP\s+CONSTRAINT|ALTER\s+COLUMN)\s+(.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex ItemName = new Regex(@"^\s*(CONSTRAINT\s+)?(?:\[([^\]]+)\]|""([^""]+)""|`([^`]+)`|([^\s(]+))", RegexOptions.IgnoreCase);
		private static readonly Regex UnnamedKey = new Regex(@"(^|\s+)PRIMARY\s+KEY(\s*\(.*\)|\s+ASC|\s+DESC|\s+AUTOINCREMENT)*", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		// the DbType of each OLE DB type: SQLite converts a parameter's value to it when the command runs, as the OLE DB provider does
		private static readonly Dictionary<OleDbType, DbType> ValueTypes = new Dictionary<OleDbType, DbType> {
			{ OleDbType.Integer, DbType.Int32 }, { OleDbType.Double, DbType.Double }, { OleDbType.Boolean, DbType.Boolean }, { OleDbType.WChar, DbType.String }, { OleDbType.Date, DbType.DateTime }, { OleDbType.Currency, DbType.Currency }
		};
		private SqliteCommand _command;

		public OleDatabaseCommand(SqliteConnection reference, string sql) : this(reference, sql, new OleDatabaseCommandParameterCollection<OleDatabaseCommandParameter>()) {
		}
		public OleDatabaseCommand(SqliteConnection reference, string sql, OleDatabaseCommandParameterCollection<OleDatabaseCommandParameter> parameters) {
			this._command = new SqliteCommand(sql, reference);
			for (int i = 0; i < parameters.Count; i++) {
				this._command.CommandText = this._command.CommandText.Replace(parameters[i].Name, "@p" + i);
				SqliteParameter parameter = this._command.Parameters.AddWithValue("@p" + i, parameters[i].Value);
				DbType valueType;
				if (ValueTypes.TryGetValue(parameters[i].Type, out valueType)) {
					parameter.DbType = valueType;
				}
			}
		}

		public void Execute() {
			Match alter = AlterTable.Match(this._command.CommandText);
			if (alter.Success) {
				this.Rebuild(alter.Groups[1].Value, alter.Groups[2].Value.Split()[0].ToUpperInvariant(), alter.Groups[3].Value);
			} else {
				this._command.ExecuteNonQuery();
			}
		}

		// The table's definition split into its column and constraint items, changed, and the table made anew from it with its rows.
		private void Rebuild(string table, string action, string rest) {
			SqliteConnection con = this._command.Connection;
			List<object[]> found = OleDbSchema.Rows(con, "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = '" + table.Replace("'", "''") + "'");
			if (found.Count == 0) {
				throw new InvalidOperationException("Table not found: " + table);
			}
			string create = (string)found[0][0];
			int open = create.IndexOf('(');
			int close = create.LastIndexOf(')');
			List<string> items = Split(create.Substring(open + 1, close - open - 1));
			string name = NameOf(rest);
			bool constraint = action != "ALTER";
			int index = items.FindIndex(i => ItemName.Match(i).Groups[1].Success == constraint && string.Equals(NameOf(i), name, StringComparison.OrdinalIgnoreCase));
			if (action == "ADD") {
				if (Regex.IsMatch(rest, @"^\S+\s+PRIMARY\s+KEY", RegexOptions.IgnoreCase) && con.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, new object[] { null, null, table }).Rows.Count > 0) {
					throw new InvalidOperationException("Table " + table + " already has a primary key");
				}
				items.Add("CONSTRAINT " + rest);
			} else if (index >= 0 && !constraint) {
				items[index] = rest;
			} else if (index >= 0) {
				items.RemoveAt(index);
			} else if (constraint && string.Equals(name, "PrimaryKey", StringComparison.OrdinalIgnoreCase) && (index = items.FindIndex(i => !ItemName.Match(i).Groups[1].Success && UnnamedKey.IsMatch(i))) >= 0) {
				// a key declared without a name, reported under Access's default name
				items[index] = UnnamedKey.Replace(items[index], "");
				items.RemoveAll(i => i.Trim().Length == 0);
			} else {
				throw new InvalidOperationException((constraint ? "No constraint " : "No column ") + name + " on table " + table);
			}
			string rebuilt = "Rebuild_" + table;
			using (SqliteTransaction transaction = con.BeginTransaction()) {
				foreach (string sql in new string[] {
					"CREATE TABLE [" + rebuilt + "] (" + string.Join(", ", items) + ")" + create.Substring(close + 1),
					"INSERT INTO [" + rebuilt + "] SELECT * FROM [" + table + "]",
					"DROP TABLE [" + table + "]",
					"ALTER TABLE [" + rebuilt + "] RENAME TO [" + table + "]" }) {
					using (SqliteCommand cmd = new SqliteCommand(sql, con, transaction)) {
						cmd.ExecuteNonQuery();
					}
				}
				transaction.Commit();
			}
		}

		private static string NameOf(string item) {
			Match m = ItemName.Match(item);
			for (int g = 2; g < m.Groups.Count; g++) {
				if (m.Groups[g].Success) {
					return m.Groups[g].Value;
				}
			}
			return string.Empty;
		}

		// Splits at the commas that stand outside brackets, quotes and parentheses.
		private static List<string> Split(string body) {
			List<string> items = new List<string>();
			int depth = 0;
			int start = 0;
			char quote = '\0';
			for (int i = 0; i < body.Length; i++) {
				char c = body[i];
				if (quote != '\0') {
					if (c == quote) {
						quote = '\0';
					}
				} else if (c == '\'' || c == '"' || c == '`') {
					quote = c;
				} else if (c == '[') {
					quote = ']';
				} else if (c == '(') {
					depth++;
				} else if (c == ')') {
					depth--;
				} else if (c == ',' && depth == 0) {
					items.Add(body.Substring(start, i - start).Trim());
					start = i + 1;
				}
			}
			items.Add(body.Substring(start).Trim());
			return items;
		}

		public void Dispose() {
			this._command.Dispose();
		}
	}
}
