/*
 * Compares the structure of two OLE DB databases, a template and a database to check, and can add
 * what the checked one lacks. Compare connects to both, then runs the table check, which also
 * compares each shared table's fields and primary key, and then the relation check. Every step ORs
 * its flags into one CompareResult and writes colored lines to a Log, which SaveLog writes out.
 * Connect leaves both connections closed, so each check opens them itself and closes them in a
 * finally block. The Create and Get helpers record whether a connection was open and return it to
 * that state; CreateField does so only when asked.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Text;
using Dial.Data.OleDatabases;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Globalization;

namespace DBStructureComparer {
   
	public class DBStructureCompare : IDisposable{

    /// <summary>
    /// Holds the message of the last exception caught by CreateTable, CreateField or
    /// CreateRelation; the calling check logs it right after a Fail result.
    /// </summary>
    private string _lastErrorMsg = string.Empty;
    #region DB Specifier
    /// <summary>
    /// Chooses which of the two connections a helper works on.
    /// </summary>
    public enum DBSpecifier {
			Template,
			DBToCheck
		}
		#endregion
		
		/// <summary>
		/// Both connections are created by Connect and left closed; Dispose closes them.
		/// </summary>
		private OleDatabaseConnection _conTemplate;
		private OleDatabaseConnection _conToCheck;
		
		/// <summary>
		/// Replaced by a fresh Log at the start of each Compare call, so SaveLog writes only the
		/// latest run.
		/// </summary>
		public Log Log { get; private set; }
		
		/// <summary>
		/// Closes whichever connections were created; before Compare has run both are null and
		/// nothing happens.
		/// </summary>
		public void Dispose() {
			if (_conTemplate != null) {
				_conTemplate.Close();
			}
			if (_conToCheck != null) {
				_conToCheck.Close();
			}
		}
		
		/// <summary>
		/// Returns ErrorDuringConnection, after showing a message box, as soon as either database
		/// cannot be opened. The template is tried first, so if it fails the second path is never
		/// tested. Otherwise the paths go to the log, and the table, field and relation checks run
		/// with addMissingItems passed through.
		/// </summary>
		public CompareResult Compare(string pathTemplate, string passTemplate, string pathToCheck, string passToCheck, bool addMissingItems) {
			this.Log = new Log();
			// Starts with no flags set; each check ORs its own flags in.
			CompareResult result = 0;
			StringBuilder hlpSB = new StringBuilder();
			hlpSB.AppendLine("Involved pathes:");
			hlpSB.Append("Template DB: ");
			hlpSB.Append(pathTemplate);
			if (this.Connect(DBSpecifier.Template, pathTemplate, passTemplate)) {
				hlpSB.AppendLine(" - connection possible");
			}
			else {
				hlpSB.AppendLine(" - connection failed");
				MessageBox.Show("Template connection failed");
				return CompareResult.ErrorDuringConnection;
			}
			hlpSB.Append("DB to check: ");
			hlpSB.Append(pathToCheck);
			if (this.Connect(DBSpecifier.DBToCheck,pathToCheck,passToCheck)) {
				hlpSB.AppendLine(" - connection possible");
			}
			else {
				hlpSB.AppendLine(" - connection failed");
				MessageBox.Show("Connection failed");
				return CompareResult.ErrorDuringConnection;
			}
			this.Log.AddPlain(hlpSB.ToString());
			result |=this.CheckTables(addMissingItems,true);
			result |= this.CheckRelations(addMissingItems);
			// Identical is added only when no table, field or relation difference flag is set and
			// the value is below 0x80000. The same threshold then picks Fail or Success below.
			if ((result & CompareResult.DifferentFields) != CompareResult.DifferentFields && (result & CompareResult.DifferentTables)!= CompareResult.DifferentTables && (result & CompareResult.DifferentRelations) != CompareResult.DifferentRelations && (int)result < 0x80000) {
				result |= CompareResult.Identical;
			}
      if ((int)result >= 0x80000) {
        result |= CompareResult.Fail;
      }
      else {
        result |= CompareResult.Success;
      }
			return result;
		}
		
		/// <summary>
		/// Chooses the format by exact extension: ".rtf" keeps the line colors, and anything else,
		/// including ".RTF", gets plain text. The path is passed by reference because the log may
		/// be saved under a numbered name when the file already exists.
		/// </summary>
		public bool SaveLog(ref string path, bool overwrite) {
			if (Path.GetExtension(path) == ".rtf") {
				return this.Log.SaveToRtfFile(ref path, overwrite);
			}
			else {
				return this.Log.SaveToTextFile(ref path, overwrite);
			}
		}
		
		#region Tables
		/// <summary>
		/// Walks the template's tables. A table found in both databases (matched ignoring case) has
		/// its fields compared when checkFields is set. A missing table is flagged DifferentTables
		/// and, with createMissing, is created from the template's column list. Any exception ends
		/// the loop and adds ErrorDuringTableCompare; both connections are closed in every case.
		/// </summary>
		private CompareResult CheckTables(bool createMissing, bool checkFields) {
			CompareResult result = 0;
			try {
				this.Log.AddParagraph("Check Tables...");
				// Opening both connections here lets GetAllTables find them open and leave them
				// open. CheckFields inside the loop closes them again, and later steps reopen what
				// they need.
				this._conTemplate.Open();
				this._conToCheck.Open();
				List<ComparerTable> templateTables = this.GetAllTables(DBSpecifier.Template);
				List<ComparerTable> tablesToCheck= this.GetAllTables(DBSpecifier.DBToCheck);
				this.Log.AddPlain("Number of Tables in Template DB: " + templateTables.Count);
				this.Log.AddPlain("Number of Tables in DB to check: " + tablesToCheck.Count);
				foreach (ComparerTable table in templateTables) {
					this.Log.AddSubParagraphBegin("Checking Table "+table);
					// Uses ComparerTable.Equals, so the name match ignores case.
					if (tablesToCheck.Contains(table)) {
						this.Log.Add("Table: " + table.ToString() + " Found!",false);
						if (checkFields) {
							result |= this.CheckFields(table.Name, createMissing);
						}
					}
					else {
						result |= CompareResult.DifferentTables;
						this.Log.Add("Table: " + table.ToString() + " NOT FOUND!", true);
						if (createMissing) {
							// NoAction means the connection did not reach the Open state, so no
							// statement was run.
							NonQueryResult createResult = this.CreateTable(table.Name);
							switch (createResult) {
								case NonQueryResult.NoAction:
									result |= CompareResult.NoActionDuringTableCreation;
									this.Log.Add("Table not created: " + table.ToString(), Color.DarkRed);
									break;
								case NonQueryResult.Success:
									result |= CompareResult.CreatedTables;
									this.Log.Add("Table created: " + table.ToString(), false);
									break;
								case NonQueryResult.Fail:
									result |= CompareResult.ErrorDuringTableCreation;
									this.Log.Add("Error during creation of table: " + table, true);
									this.Log.Add("Message: " + _lastErrorMsg,true);
									break;
								default:
									break;
							}
						}
					}
					this.Log.AddSubParagraphEnd("Checking Table " + table);
				}
			}
			catch {
			  result |= CompareResult.ErrorDuringTableCompare;
			}
			finally {
				this._conTemplate.Close();
				this._conToCheck.Close();
			}
			return result;
		}
		
		/// <summary>
		/// Builds CREATE TABLE from the template's columns in ordinal order, using the type text
		/// mapped by GetAllFieldsOfTable; keys, defaults and relations are not part of it. For
		/// example, columns Id (integer) and Title (wchar, length 50) give CREATE TABLE [T] (
		/// [Id]INT, [Title]VARCHAR(255) );. Returns Fail, with _lastErrorMsg set, on any exception.
		/// </summary>
		private NonQueryResult CreateTable(string tableName) {
			// Remembered so the finally block can leave the connection as the caller had it; an
			// already open connection is closed and opened again.
			bool openBefore = this._conToCheck.State == ConnectionState.Open;
			NonQueryResult result = NonQueryResult.NoAction;
			try {
				if (!openBefore) {
					this._conToCheck.Open();
				}
				if (this._conToCheck.State == ConnectionState.Open) {
					List<ComparerField> fieldsTemplate = this.GetAllFieldsOfTable(tableName, DBSpecifier.Template);
					var sb = new StringBuilder("CREATE TABLE [");
					sb.Append(tableName);
					sb.Append("] ( ");
					// counter is the last index, so a comma follows every column except the last.
					int counter = fieldsTemplate.Count - 1;
					int index = 0;
					foreach (var cfield in fieldsTemplate) {
						sb.Append(cfield.Name);
						sb.Append(cfield.DataType);
						if (index++ < counter) {
							sb.Append(", ");
						}
					}
					sb.Append(" );");
					using (OleDatabaseCommand cmd = new OleDatabaseCommand(this._conToCheck.Reference, sb.ToString())) {
						cmd.Execute();
					}
					result = NonQueryResult.Success;
				}
			}
			catch (Exception e) {
				this._lastErrorMsg = e.Message;
				result = NonQueryResult.Fail;
			}
			finally {
				this._conToCheck.Close();
				if (openBefore) {
					this._conToCheck.Open();
				}
			}
			return result;
		}
		
		#endregion
		#region Fields
		/// <summary>
		/// Compares the template's columns of one table with the same table in the checked
		/// database. A column counts as found only when both name and type text match, ignoring
		/// case. A column with a changed type is therefore treated as missing and, with
		/// createMissing, is passed to CreateField, which adds or alters it. Any exception,
		/// including one from the key statements, adds ErrorDuringFieldCompare.
		/// </summary>
		private CompareResult CheckFields(string tableName, bool createMissing) {
			CompareResult result = 0;
			try {
				this._conTemplate.Open();
				this._conToCheck.Open();
				List<ComparerField> fieldsTemplate = this.GetAllFieldsOfTable(tableName, DBSpecifier.Template);
				List<ComparerField> fieldsToCheck = this.GetAllFieldsOfTable(tableName, DBSpecifier.DBToCheck);
        this.Log.Add("  Number of fields in template Db, table " + tableName + ": " + fieldsTemplate.Count);
				this.Log.Add("  Number of fields in Db to check, table " + tableName + ": " + fieldsToCheck.Count);
				foreach (ComparerField field in fieldsTemplate) {
					if (fieldsToCheck.Contains(field)) {
						this.Log.Add("  Field: " + field.Name + " [" + field.DataType + "] Found!",false);
					}
					else {
						result |= CompareResult.DifferentFields;
						this.Log.Add("  Field: " + field.Name + " [" + field.DataType + "] NOT FOUND!", true);
						if (createMissing) {
							NonQueryResult cRes = this.CreateField(tableName, field,true);
							switch (cRes) {
								case NonQueryResult.NoAction:
									result |= CompareResult.NoActionDuringFieldCreation;
									this.Log.Add("  Field not created: " + field.Name + " [" + field.DataType + "]", Color.DarkRed);
									break;
								case NonQueryResult.Success:
									result |= CompareResult.CreatedFields;
									this.Log.Add("  Field created: " + field.Name + " [" + field.DataType + "]", false);
									break;
								case NonQueryResult.Fail:
									this.Log.Add("  Error during field creation of: " + field.Name+ " [" + field.DataType + "]", true);
									this.Log.Add("  Message: " + _lastErrorMsg, true);
									result |= CompareResult.ErrorDuringFieldCreation;
									break;
								case NonQueryResult.Changed:
									result |= CompareResult.CreatedFields;
									this.Log.Add("  Field datatype changed: " + field.Name + " [" + field.DataType + "]", Color.DarkGreen);
									break;
								default:
									break;
							}
						}
					}
				}

				// Collects the distinct bracketed key column names in ordinal order; pkName takes
				// the constraint name of the last key column found.
				List<string> keyFields = new List<string>();
				string pkName = string.Empty;
				foreach (var field in fieldsTemplate) {
					if (field.IsPartOfKey && !keyFields.Contains(field.Name)) {
						keyFields.Add(field.Name);
						pkName = field.IndexName;
					}
				}
				// True when a column in the checked table already carries a constraint of that
				// name; only then is the old key dropped before the new one is added.
				bool dropExisting = fieldsToCheck.Any(f => f.IndexName.Equals(pkName));
				// Runs whenever createMissing is set and the template has key columns, even if no
				// field was missing, so the key statement is issued on every such call. For
				// example, key columns [Id] and [Line] with constraint PK1 give ALTER TABLE [T]
				// ADD CONSTRAINT PK1 PRIMARY KEY ([Id], [Line]);.
				if (createMissing && keyFields.Count > 0) {
					StringBuilder createKey_SQL_Drop = new StringBuilder();
					createKey_SQL_Drop.Append("ALTER TABLE [");
					createKey_SQL_Drop.Append(tableName);
					createKey_SQL_Drop.Append("] DROP CONSTRAINT ");
					createKey_SQL_Drop.Append(pkName);
					createKey_SQL_Drop.Append(";");
					StringBuilder createKey_SQL = new StringBuilder();
					createKey_SQL.Append("ALTER TABLE [");
					createKey_SQL.Append(tableName);
					createKey_SQL.Append("] ADD CONSTRAINT ");
					createKey_SQL.Append(pkName);
					createKey_SQL.Append(" PRIMARY KEY (");
					createKey_SQL.Append(string.Join(", ", keyFields));
					createKey_SQL.Append(");");
					if (dropExisting) {
						using (OleDatabaseCommand dropCmd = new OleDatabaseCommand(_conToCheck.Reference, createKey_SQL_Drop.ToString())) {
							  dropCmd.Execute();
						}
					}
					using (OleDatabaseCommand createCmd = new OleDatabaseCommand(this._conToCheck.Reference,createKey_SQL.ToString())) {
						createCmd.Execute();
					}
				}
			}
			catch {
				result |= CompareResult.ErrorDuringFieldCompare;
			}
			finally {
				this._conTemplate.Close();
				this._conToCheck.Close();
			}
			return result;
		}

		/// <summary>
		/// Tries ALTER TABLE ADD first. If that throws, for example because a column of that name
		/// already exists, it runs ALTER COLUMN with the same type and default and returns Changed.
		/// An exception from ALTER COLUMN returns Fail and stores the message. After a successful
		/// statement, NULL cells in the column are filled with the template default.
		/// </summary>
		private NonQueryResult CreateField(string tableName, ComparerField fieldInTemplate,bool singleAction) {
			bool openBefore = this._conToCheck.State == ConnectionState.Open;
			NonQueryResult result = NonQueryResult.NoAction;
			try {
				if (!openBefore) {
					this._conToCheck.Open();
				}
				if (this._conToCheck.State == ConnectionState.Open) {
					// Default is never null here, because GetAllFieldsOfTable stores an empty
					// string instead. Integer 0 yields DEFAULT 0 and boolean false yields DEFAULT
					// False. Text columns always get a clause because their default is wrapped in
					// quotes. Invariant culture keeps a double such as 1.5 written with a dot.
					string defaultClause = fieldInTemplate.Default.ToString().Length > 0 ? " DEFAULT " + Convert.ToString(fieldInTemplate.Default, CultureInfo.InvariantCulture) : "";
					try {
            StringBuilder addSql = new StringBuilder("ALTER TABLE [");
            addSql.Append(tableName);
						addSql.Append("] ADD ");
						addSql.Append(fieldInTemplate.Name);
						addSql.Append(" ");
						addSql.Append(fieldInTemplate.DataType);
						addSql.Append(defaultClause);
            using (OleDatabaseCommand ocmd = new OleDatabaseCommand(this._conToCheck.Reference, addSql.ToString())) {
              ocmd.Execute();
            }
						result = NonQueryResult.Success;
					}
					catch {
						StringBuilder alterSql = new StringBuilder("ALTER TABLE [");
						alterSql.Append(tableName);
						alterSql.Append("] ALTER COLUMN ");
						alterSql.Append(fieldInTemplate.Name);
						alterSql.Append(" ");
						alterSql.Append(fieldInTemplate.DataType);
            alterSql.Append(defaultClause);
            using (OleDatabaseCommand ocmd = new OleDatabaseCommand(this._conToCheck.Reference, alterSql.ToString())) {
              ocmd.Execute();
              result = NonQueryResult.Changed;
            }
					}
					// Gives existing rows whose new or changed column is NULL the template
					// default.
					string updateQuery = string.Format("UPDATE [{0}] SET {1}=[NewContent:] WHERE {1} IS NULL",tableName,fieldInTemplate.Name);
					var parameters = new OleDatabaseCommandParameterCollection<OleDatabaseCommandParameter>();
					// For text columns the double quotes added in GetAllFieldsOfTable are trimmed,
					// since the parameter carries the bare value.
					parameters.Add(new OleDatabaseCommandParameter("[NewContent:]", fieldInTemplate.OleDbType, fieldInTemplate.OleDbType == OleDbType.WChar ? fieldInTemplate.Default.ToString().Trim('"') : fieldInTemplate.Default));
					using (OleDatabaseCommand ocmd = new OleDatabaseCommand(this._conToCheck.Reference, updateQuery, parameters)) {
						try {
							ocmd.Execute(); // not importand if execution works  or not, the content is only fixed for updating existing records
						}
						catch (Exception) {
							this.Log.Add(string.Format("Failed to set default values for created or modified field '{0}.{1}'",tableName,fieldInTemplate.Name));
						}
					}
				}
			}
			catch (Exception e) {
				this._lastErrorMsg = e.Message;
				result = NonQueryResult.Fail;
			}
			finally {
				// When singleAction is false, the connection stays as this method left it.
				if (singleAction) {
					this._conToCheck.Close();
					if (openBefore) {
						this._conToCheck.Open();
					}
				}
			}
			return result;
		}
		#endregion
		#region Base Methods to get Information
		/// <summary>
		/// Lists user tables only: the fourth restriction, TABLE_TYPE "TABLE", leaves out views and
		/// system tables. A connection that was closed on entry is opened for the call and closed
		/// again.
		/// </summary>
		private List<ComparerTable> GetAllTables(DBSpecifier db) {
			OleDatabaseConnection con = db==DBSpecifier.Template?this._conTemplate:this._conToCheck;
			bool openbefore = con.State== ConnectionState.Open;
			if(!openbefore){
				con.Open();
			}
			List<ComparerTable> tables = new List<ComparerTable>();
			if (openbefore || con.State== ConnectionState.Open) { 
				DataTable dt = con.Reference.GetOleDbSchemaTable(OleDbSchemaGuid.Tables,new object[]{null,null,null,"TABLE"});
				foreach (DataRow row in dt.Rows) {
					tables.Add(new ComparerTable(row["TABLE_NAME"].ToString()));
				}
				dt.Dispose();
			}
			if (!openbefore) {
				con.Close();
			}
			return tables;
		}
		
		/// <summary>
		/// Reads a table's columns and primary-key rows from the schema, both restricted by table
		/// name, and turns each column into a ComparerField with a DDL type name and a typed
		/// default. The list is sorted before it is returned.
		/// </summary>
		private List<ComparerField> GetAllFieldsOfTable(string tableName,DBSpecifier db) {
			OleDatabaseConnection con = db == DBSpecifier.Template ? this._conTemplate : this._conToCheck;
			bool openbefore = con.State == ConnectionState.Open;
			if (!openbefore) {
				con.Open();
			}
			List<ComparerField> fields = new List<ComparerField>();
			if (openbefore || con.State == ConnectionState.Open) {
				DataTable dt = con.Reference.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null,tableName });
				DataTable pks = con.Reference.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, new object[] { null, null, tableName });
				foreach (DataRow row in dt.Rows) {
					OleDbType oleType = (OleDbType)row["DATA_TYPE"];
					string t = oleType.ToString();
					object dValue = null;
					string defa = row["COLUMN_DEFAULT"].ToString();
					// Maps the OleDb type name to DDL text: boolean becomes BIT, integer INT and
					// double DOUBLE. Any other type keeps its enum name, such as Date, and gets no
					// default.
					switch (t.ToLower()) {
						case "wchar":
							// Double quotes inside the default become single quotes and the whole
							// value is wrapped in double quotes, so a default of abc becomes
							// "abc". A maximum length of 0 gives MEMO, and any other length gives
							// VARCHAR(255).
							dValue = "\""+defa.Replace("\"", "'")+"\"";
							if (row["CHARACTER_MAXIMUM_LENGTH"].ToString() == "0") {
								t = "MEMO";
							} else {
								t = "VARCHAR(255)";
							}
							break;
						case "boolean":
							// Empty, "0" or Null mean false. Other text goes through
							// bool.TryParse, which leaves false for anything other than True or
							// False, such as -1.
							if (string.IsNullOrWhiteSpace(defa) || defa == "0" || defa == "Null") {
								dValue= false;
							} else {
								bool dV;
								bool.TryParse(defa, out dV);
								dValue = dV;
							}
							t = "BIT";
							break;
						case "integer":
							if (string.IsNullOrWhiteSpace(defa) || defa == "Null") {
								dValue = 0;
							} else {
								// int.Parse throws on text that is not a plain integer; the
								// exception leaves this method and is caught by the calling check
								// or create method.
								dValue = int.Parse(defa);
							}
							t = "INT";
							break;
						case "double":
							if (string.IsNullOrWhiteSpace(defa) || defa == "Null") {
								dValue = 0d;
							} else {
								// Invariant culture makes a default such as 2.5 parse the same
								// whatever the machine's locale.
								dValue = double.Parse(defa, CultureInfo.InvariantCulture);
							}
							t = "DOUBLE";
							break;
						default:
							break;
					}
					string colName = row["COLUMN_NAME"].ToString();
					bool isPartOfKey = false;
					try {
						// The column is part of the key when exactly one primary-key row names it;
						// a filter that fails to parse, for instance because the name holds an
						// apostrophe, leaves it false.
						isPartOfKey = pks.Select("COLUMN_NAME = '" + colName + "'").Length == 1;
					}catch{}
					string indexName = string.Empty;
					try {
						// The last matching row's PK_NAME wins; columns outside the key keep an
						// empty index name.
						foreach(DataRow pkr in pks.Rows) {
							if (pkr["COLUMN_NAME"].Equals(colName)) {
								indexName = Convert.ToString(pkr["PK_NAME"]);
							}
						}
					}catch{}
					// Unmapped types end up with an empty-string default, so later ToString calls
					// on Default never meet null.
					dValue = dValue ?? string.Empty;
					var cmpField = new ComparerField(colName,t,Convert.ToInt32(row["ORDINAL_POSITION"]),isPartOfKey,dValue,oleType);
          cmpField.IndexName = indexName;
          fields.Add(cmpField);
				}
				dt.Dispose();
			}
			if (!openbefore) {
				con.Close();
			}
			// Sorts through ComparerField.CompareTo, that is by ORDINAL_POSITION, so CREATE TABLE
			// and the key column lists follow the template's column order.
			fields.Sort();
			return fields;
		}
		
		
		/// <summary>
		/// Collects procedure names from the schema with no restrictions, opening and closing the
		/// connection only if it was closed on entry.
		/// </summary>
		private List<string> GetAllQueries(DBSpecifier db) {
			OleDatabaseConnection con = db==DBSpecifier.Template?this._conTemplate:this._conToCheck;
			bool openbefore = con.State== ConnectionState.Open;
			if(!openbefore){
				con.Open();
			}
			List<string> queries = new List<string>();
			if (openbefore || con.State== ConnectionState.Open) { 
				DataTable dt = con.Reference.GetOleDbSchemaTable(OleDbSchemaGuid.Procedures,new object[3]);
				foreach (DataRow row in dt.Rows) {
					queries.Add(row["PROCEDURE_NAME"].ToString());
				}
				dt.Dispose();
			}
			if (!openbefore) {
				con.Close();
			}
			return queries;
		}
		
		/// <summary>
		/// Turns each foreign-key schema row into PKTable.PKColumn-&gt;FKTable.FKColumn.
		/// CheckRelations compares these strings exactly, case included, and a key over several
		/// columns yields one entry per column row.
		/// </summary>
		private List<string> GetAllRelations(DBSpecifier db) {
			OleDatabaseConnection con = db==DBSpecifier.Template?this._conTemplate:this._conToCheck;
			bool openbefore = con.State== ConnectionState.Open;
			if(!openbefore){
				con.Open();
			}
			List<string> relations = new List<string>();
			if (openbefore || con.State== ConnectionState.Open) {
				DataTable dt = con.Reference.GetOleDbSchemaTable(OleDbSchemaGuid.Foreign_Keys,new object[3]);
				foreach (DataRow row in dt.Rows) {
					StringBuilder sb = new StringBuilder();
					sb.Append(row["PK_TABLE_NAME"]);
					sb.Append(".");
					sb.Append(row["PK_COLUMN_NAME"]);
					sb.Append("->");
					sb.Append(row["FK_TABLE_NAME"]);
					sb.Append(".");
					sb.Append(row["FK_COLUMN_NAME"]);
					relations.Add(sb.ToString());
				}
				dt.Dispose();
			}
			if (!openbefore) {
				con.Close();
			}
			return relations;
		}
		#endregion
		
		
		
		#region Helping Methods
		/// <summary>
		/// Returns false when the file is missing or opening throws. The finally block closes both
		/// connections, so after Connect they exist but are closed.
		/// </summary>
		private bool Connect(DBSpecifier db, string path, string passwd) {
			bool b = false;
			if(File.Exists(path)){
				try{
					switch (db) {
						case DBSpecifier.Template:
							this._conTemplate = new OleDatabaseConnection(path, passwd);
							this._conTemplate.Open();
							b = true;
							break;
						case DBSpecifier.DBToCheck:
							this._conToCheck = new OleDatabaseConnection(path, passwd);
							this._conToCheck.Open();
							b = true;
							break;
					}
				}catch{}
				finally {
					if (_conToCheck != null) {
						_conToCheck.Close();
					}
					if (this._conTemplate != null) {
						_conTemplate.Close();
					}
				}
			}
			return b;
		}
		#endregion
		
		/// <summary>
		/// Follows the same pattern as CheckTables for stored queries: it opens both connections,
		/// compares procedure names, calls CreateQuery for missing names when createMissing is set,
		/// and closes both connections in finally.
		/// </summary>
		private CompareResult CheckQueries(bool createMissing) {
			CompareResult result = 0;
			try {
				this.Log.AddParagraph("Check Queries...");
				this._conTemplate.Open();
				this._conToCheck.Open();
				List<string> templateQueries = this.GetAllQueries(DBSpecifier.Template);
				List<string> queriesToCheck = this.GetAllQueries(DBSpecifier.DBToCheck);
				this.Log.AddPlain("    Number of Queries in Template DB: " + templateQueries.Count);
				this.Log.AddPlain("    Number of Queries in DB to check: " + queriesToCheck.Count);
				foreach (string tQuery in templateQueries) {
					result |= CompareResult.DifferentQueries;
					if (queriesToCheck.Contains(tQuery)) {
						result |= CompareResult.Identical;
						this.Log.Add("Query: " + tQuery + " Found!",false);
					}
					else {
						this.Log.Add("Query: " + tQuery + " NOT FOUND!", true);
						if (createMissing) {
							NonQueryResult createResult = this.CreateQuery(tQuery);
							switch (createResult) {
								case NonQueryResult.NoAction:
                  result |= CompareResult.NoActionDuringQueryCreation;
                  this.Log.Add("Query not created: " + tQuery, Color.DarkRed);
									break;
								case NonQueryResult.Success:
                  result |= CompareResult.CreatedQueries;
                  this.Log.Add("Query created: " + tQuery, false);
									break;
                case NonQueryResult.Fail:
                  result |= CompareResult.ErrorDuringQueryCreation;
                  this.Log.Add("Error during creation of query: " + tQuery, true);
                  this.Log.Add("Message: " + _lastErrorMsg, true);
                  break;
							}
						}
					}
				}
			}catch{
				result |= CompareResult.ErrorDuringQueryCompare;
			}finally {
				this._conTemplate.Close();
				this._conToCheck.Close();
			}
			return result;
		}

    private NonQueryResult CreateQuery(string templateQuery) {
      bool openBefore = this._conToCheck.State == ConnectionState.Open;
      NonQueryResult result = NonQueryResult.NoAction;
      try {
      }finally {
        this._conToCheck.Close();
        if (openBefore) {
          this._conToCheck.Open();
        }
      }
      return result;
    }
    #region Relations
    /// <summary>
    /// Looks up each template relation string in the checked database's list. Missing relations are
    /// flagged DifferentRelations and, with createMissing, are created one column pair at a time by
    /// CreateRelation. Exceptions add ErrorDuringRelationCompare, and both connections are closed
    /// in finally.
    /// </summary>
    private CompareResult CheckRelations(bool createMissing) {
      CompareResult result = 0;
      try {
        this.Log.AddParagraph("Check Relations...");
        this._conTemplate.Open();
        this._conToCheck.Open();
        List<string> templateRelations = this.GetAllRelations(DBSpecifier.Template);
        List<string> relationsToBeChecked = this.GetAllRelations(DBSpecifier.DBToCheck);
        this.Log.AddPlain("    Number of Relations in Template DB: " + templateRelations.Count);
        this.Log.AddPlain("    Number of Relations in DB to check: " + relationsToBeChecked.Count);
        foreach (string tRelation in templateRelations) {
          if (relationsToBeChecked.Contains(tRelation)) {
            this.Log.Add("Relation: " + tRelation + " Found!",false);
          }
          else {
            result |= CompareResult.DifferentRelations;
            this.Log.Add("Relation: " + tRelation + " NOT FOUND!", true);
            if (createMissing) {
              var cresult = this.CreateRelation(tRelation);
              switch (cresult) {
                case NonQueryResult.NoAction:
                  this.Log.Add("Relation not created: " + tRelation, Color.DarkRed);
                  result |= CompareResult.NoActionDuringRelationCreation;
                  break;
                case NonQueryResult.Success:
                  result |= CompareResult.CreatedRelations;
                  this.Log.Add("Relation created: " + tRelation, false);
                  break;
                case NonQueryResult.Fail:
                  this.Log.Add("Error during creation of relation: " + tRelation, true);
                  this.Log.Add("Message: " + _lastErrorMsg, true);
                  result |= CompareResult.ErrorDuringRelationCreation;
                  break;
                default:
                  break;
              }
            }
          }
        }
      }
      catch {
        result |= CompareResult.ErrorDuringRelationCompare;
      }
      finally {
        this._conTemplate.Close();
        this._conToCheck.Close();
      }
      return result;
    }

    /// <summary>
    /// Returns Success when the statement runs, or Fail with _lastErrorMsg set when splitting or
    /// executing throws; either way, the connection is returned to its earlier state.
    /// </summary>
    private NonQueryResult CreateRelation(string templateRelation) {
      bool openBefore = this._conToCheck.State == ConnectionState.Open;
      NonQueryResult result = NonQueryResult.NoAction;
      try {
        if (!openBefore) {
          this._conToCheck.Open();
        }
        // PKTable.PKColumn->FKTable.FKColumn, as GetAllRelations writes it; named as Access names a relationship
        string[] ends = templateRelation.Split(new string[] { "->" }, StringSplitOptions.None);
        string[] pk = ends[0].Split('.');
        string[] fk = ends[1].Split('.');
        // For example, Orders.Id->Items.OrderId gives ALTER TABLE [Items] ADD CONSTRAINT
        // OrdersItems FOREIGN KEY ([OrderId]) REFERENCES [Orders] ([Id]);.
        string sql = string.Format("ALTER TABLE [{2}] ADD CONSTRAINT {0}{2} FOREIGN KEY ([{3}]) REFERENCES [{0}] ([{1}]);", pk[0], pk[1], fk[0], fk[1]);
        using (OleDatabaseCommand cmd = new OleDatabaseCommand(this._conToCheck.Reference, sql)) {
          cmd.Execute();
        }
        result = NonQueryResult.Success;
      }
      catch (Exception e) {
        this._lastErrorMsg = e.Message;
        result = NonQueryResult.Fail;
      }
      finally {
        this._conToCheck.Close();
        if (openBefore) {
          this._conToCheck.Open();
        }
      }
      return result;
    }
    #endregion
  }
}
