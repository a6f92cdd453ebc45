// Stand-in for OleDbConnection.GetOleDbSchemaTable of the Access OLE DB engine behind the maker's Dial.Data.OleDatabases:
// the Tables, Columns, Primary_Keys and Foreign_Keys rowsets, read from a SQLite file.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Dial.Data.OleDatabases {
	public static class OleDbSchema {
		private static readonly Dictionary<string, OleDbType> Types = new Dictionary<string, OleDbType>(StringComparer.OrdinalIgnoreCase) {
			{ "INT", OleDbType.Integer }, { "VARCHAR", OleDbType.WChar }, { "MEMO", OleDbType.WChar }, { "BIT", OleDbType.Boolean }
		};

		public static DataTable GetOleDbSchemaTable(this SqliteConnection con, Guid schema, object[] restrictions) {
			DataTable dt = new DataTable();
			string[] columns;
			string[] restricted;
			if (schema == OleDbSchemaGuid.Tables) {
				// Only two of the Tables rowset's columns are filled; the OLE DB rowset also has
				// TABLE_CATALOG, TABLE_SCHEMA, DESCRIPTION and date columns, which are absent
				// here.
				columns = new string[] { "TABLE_NAME", "TABLE_TYPE" };
				restricted = new string[] { null, null, "TABLE_NAME", "TABLE_TYPE" };
			} else if (schema == OleDbSchemaGuid.Columns) {
				// The OLE DB Columns rowset also carries columns such as IS_NULLABLE and
				// NUMERIC_PRECISION; only these six exist here.
				columns = new string[] { "TABLE_NAME", "COLUMN_NAME", "ORDINAL_POSITION", "COLUMN_DEFAULT", "DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH" };
				restricted = new string[] { null, null, "TABLE_NAME", "COLUMN_NAME" };
			} else if (schema == OleDbSchemaGuid.Primary_Keys) {
				columns = new string[] { "TABLE_NAME", "COLUMN_NAME", "PK_NAME" };
				restricted = new string[] { null, null, "TABLE_NAME" };
			} else if (schema == OleDbSchemaGuid.Foreign_Keys) {
				columns = new string[] { "PK_TABLE_NAME", "PK_COLUMN_NAME", "FK_TABLE_NAME", "FK_COLUMN_NAME" };
				restricted = new string[] { null, null, "PK_TABLE_NAME", null, null, "FK_TABLE_NAME" };
			} else {
				throw new NotSupportedException("Schema rowset not served: " + schema);
			}
			foreach (string name in columns) {
				dt.Columns.Add(name, name == "DATA_TYPE" ? typeof(int) : name == "ORDINAL_POSITION" || name == "CHARACTER_MAXIMUM_LENGTH" ? typeof(long) : typeof(string));
			}
			foreach (object[] table in Rows(con, "SELECT name, sql FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\'")) {
				string tableName = (string)table[0];
				if (schema == OleDbSchemaGuid.Tables) {
					// Every user table gets type TABLE and SQLite's own sqlite_ tables are left
					// out, whereas Access's provider also lists its system tables, as SYSTEM
					// TABLE.
					dt.Rows.Add(tableName, "TABLE");
				} else if (schema == OleDbSchemaGuid.Foreign_Keys) {
					foreach (object[] fk in Rows(con, "PRAGMA foreign_key_list([" + tableName + "])")) {
						dt.Rows.Add(fk[2], fk[4], tableName, fk[3]);
					}
				} else {
					// table_info: cid, name, type, notnull, dflt_value, pk (the column's place in the key, from 1)
					List<object[]> tableInfo = Rows(con, "PRAGMA table_info([" + tableName + "])");
					if (schema == OleDbSchemaGuid.Primary_Keys) {
						Match named = Regex.Match((string)table[1], @"CONSTRAINT\s+[\[""`]?(\w+)[\]""`]?\s+PRIMARY\s+KEY", RegexOptions.IgnoreCase);
						tableInfo.RemoveAll(c => Convert.ToInt64(c[5]) == 0);
						tableInfo.Sort((a, b) => Convert.ToInt64(a[5]).CompareTo(Convert.ToInt64(b[5])));
						foreach (object[] c in tableInfo) {
							dt.Rows.Add(tableName, c[1], named.Success ? named.Groups[1].Value : "PrimaryKey");
						}
					} else {
						foreach (object[] c in tableInfo) {
							Match type = Regex.Match(Convert.ToString(c[2]), @"^\s*(\w*)\s*(?:\(\s*(\d+))?");
							OleDbType oleType;
							if (!Types.TryGetValue(type.Groups[1].Value, out oleType) && !Enum.TryParse(type.Groups[1].Value, true, out oleType)) {
								oleType = OleDbType.Variant;
							}
							object length = DBNull.Value;
							if (oleType == OleDbType.WChar) {
								length = type.Groups[2].Success ? long.Parse(type.Groups[2].Value) : 0L;
							}
							dt.Rows.Add(tableName, c[1], Convert.ToInt64(c[0]) + 1, c[4], (int)oleType, length);
						}
					}
				}
			}
			foreach (DataRow row in dt.Select()) {
				for (int i = 0; restrictions != null && i < restrictions.Length && i < restricted.Length; i++) {
					if (restricted[i] != null && restrictions[i] != null && string.Compare(Convert.ToString(row[restricted[i]]), Convert.ToString(restrictions[i]), true) != 0) {
						dt.Rows.Remove(row);
						break;
					}
				}
			}
			return dt;
		}

		internal static List<object[]> Rows(SqliteConnection con, string sql) {
			List<object[]> rows = new List<object[]>();
			using (SqliteCommand cmd = new SqliteCommand(sql, con)) {
				using (SqliteDataReader reader = cmd.ExecuteReader()) {
					while (reader.Read()) {
						object[] values = new object[reader.FieldCount];
						reader.GetValues(values);
						rows.Add(values);
					}
				}
			}
			return rows;
		}
	}
}
