/*
 * xUnit tests that build SQLite files from SQL through OleDatabaseConnection and
 * OleDatabaseCommand, run DBStructureCompare on a template and a database to check, and assert the
 * exact result flags, the log lines, and the schema and rows left in the checked file. xUnit makes
 * a new instance for each test, so every test keeps its files in its own temporary folder, which
 * Dispose deletes. Database opens, executes and closes a connection for each new file, and Scalar
 * reopens a file afterwards to read one value. Tests in the assembly run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Dial.Data.OleDatabases;
using DBStructureComparer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DBStructureComparer.Tests {
	public class CompareTests : IDisposable {
		/// <summary>
		/// Template table: four columns and a primary key named pk_customer on id; tests derive
		/// checked tables from it by dropping the active column or the key.
		/// </summary>
		private const string Customer = "CREATE TABLE [customer] ([id] INT, [name] VARCHAR(50), [price] DOUBLE, [active] BIT, CONSTRAINT pk_customer PRIMARY KEY ([id]))";
		/// <summary>
		/// id gets an unnamed column-level key and customer a foreign key to customer.id, which the
		/// log names customer.id-&gt;orders.customer.
		/// </summary>
		private const string Orders = "CREATE TABLE [orders] ([id] INT PRIMARY KEY, [customer] INT REFERENCES [customer] ([id]), [note] MEMO)";
		/// <summary>
		/// Unique per instance and created only when Database first runs, which is why Dispose
		/// tests that it exists.
		/// </summary>
		private readonly string _folder = Path.Combine(Path.GetTempPath(), "DBStructureComparer.Tests", Guid.NewGuid().ToString());

		// A SQLite file made through the stand-in, as the data layer makes a database.
		private string Database(params string[] statements) {
			Directory.CreateDirectory(this._folder);
			// A new GUID name on each call, so two databases built from the same statements are
			// still separate files.
			string path = Path.Combine(this._folder, Guid.NewGuid() + ".db");
			var con = new OleDatabaseConnection(path, "");
			con.Open();
			foreach (string sql in statements) {
				using (var cmd = new OleDatabaseCommand(con.Reference, sql)) {
					cmd.Execute();
				}
			}
			con.Close();
			return path;
		}

		public void Dispose() {
			if (Directory.Exists(this._folder)) {
				Directory.Delete(this._folder, true);
			}
		}

		/// <summary>
		/// Opens a connection of its own, so a file can be read after its comparer is disposed;
		/// count(*) comes back as a long, hence the 0L in the asserts.
		/// </summary>
		private static object Scalar(string path, string sql) {
			var con = new OleDatabaseConnection(path, "");
			con.Open();
			using (var cmd = new Mono.Data.Sqlite.SqliteCommand(sql, con.Reference)) {
				object value = cmd.ExecuteScalar();
				con.Close();
				return value;
			}
		}

		/// <summary>
		/// Substring match on each log entry's Key, so the text need not be the whole line,
		/// indentation included.
		/// </summary>
		private static bool Logged(DBStructureCompare comparer, string text) {
			return comparer.Log.Any(entry => entry.Key.Contains(text));
		}

		[Fact]
		public void IdenticalDatabasesWithKeysAreIdentical() {
			using (var comparer = new DBStructureCompare()) {
				// Two separate files from the same statements; equality with Identical | Success
				// means no other flag is set.
				CompareResult result = comparer.Compare(Database(Customer, Orders), "", Database(Customer, Orders), "", false);
				Assert.Equal(CompareResult.Identical | CompareResult.Success, result);
				// The name field is logged as [VARCHAR(255)] although both files declare
				// VARCHAR(50).
				foreach (string found in new[] { "Table: customer Found!", "Table: orders Found!", "Field: [name] [VARCHAR(255)] Found!", "Field: [price] [DOUBLE] Found!", "Field: [active] [BIT] Found!", "Field: [note] [MEMO] Found!", "Relation: customer.id->orders.customer Found!" }) {
					Assert.True(Logged(comparer, found), found);
				}
				// No line may report anything missing.
				Assert.False(Logged(comparer, "NOT FOUND!"));
			}
		}

		[Fact]
		public void MissingTableFieldAndRelationAreReportedAndNotAdded() {
			// Customer without the active column, and no orders table at all.
			string toCheck = Database("CREATE TABLE [customer] ([id] INT, [name] VARCHAR(50), [price] DOUBLE, CONSTRAINT pk_customer PRIMARY KEY ([id]))");
			using (var comparer = new DBStructureCompare()) {
				CompareResult result = comparer.Compare(Database(Customer, Orders), "", toCheck, "", false);
				// Equality, not a bit test: each kind found missing sets its Different flag, and
				// with adding off no Created flag may appear.
				Assert.Equal(CompareResult.DifferentTables | CompareResult.DifferentFields | CompareResult.DifferentRelations | CompareResult.Success, result);
				Assert.True(Logged(comparer, "Table: orders NOT FOUND!"));
				Assert.True(Logged(comparer, "Field: [active] [BIT] NOT FOUND!"));
				Assert.True(Logged(comparer, "Relation: customer.id->orders.customer NOT FOUND!"));
			}
			// With adding off, the checked file still has no orders table.
			Assert.Equal(0L, Scalar(toCheck, "SELECT count(*) FROM sqlite_master WHERE name = 'orders'"));
		}

		[Fact]
		public void RelationsCountForIdentical() {
			using (var comparer = new DBStructureCompare()) {
				// Only active is missing; Orders is whole, so the relation is present.
				string toCheck = Database("CREATE TABLE [customer] ([id] INT, [name] VARCHAR(50), [price] DOUBLE, CONSTRAINT pk_customer PRIMARY KEY ([id]))", Orders);
				// A field difference alone: Identical is dropped, and no DifferentRelations
				// appears.
				Assert.Equal(CompareResult.DifferentFields | CompareResult.Success, comparer.Compare(Database(Customer, Orders), "", toCheck, "", false));
				// Same tables, but orders.customer without REFERENCES, so only the relation
				// differs and that alone is enough to drop Identical.
				toCheck = Database(Customer, "CREATE TABLE [orders] ([id] INT PRIMARY KEY, [customer] INT, [note] MEMO)");
				Assert.Equal(CompareResult.DifferentRelations | CompareResult.Success, comparer.Compare(Database(Customer, Orders), "", toCheck, "", false));
			}
		}

		[Fact]
		public void TemplatesPrimaryKeyIsGivenOnlyWhenAdding() {
			// Every template column but no primary key, plus one row that must survive the change.
			string toCheck = Database("CREATE TABLE [customer] ([id] INT, [name] VARCHAR(50), [price] DOUBLE, [active] BIT)", "INSERT INTO [customer] VALUES (1, 'Ann', 2.5, 1)");
			using (var comparer = new DBStructureCompare()) {
				// Without adding, the missing key sets no Different flag.
				Assert.Equal(CompareResult.Identical | CompareResult.Success, comparer.Compare(Database(Customer), "", toCheck, "", false));
				Assert.Equal(0L, Scalar(toCheck, "SELECT count(*) FROM pragma_table_info('customer') WHERE pk > 0"));
				// With adding on, the result is still exactly Identical | Success, with no Created
				// flag, yet the checks after the using show the key was put on.
				Assert.Equal(CompareResult.Identical | CompareResult.Success, comparer.Compare(Database(Customer), "", toCheck, "", true));
			}
			// pk = 1 is the first key column: id.
			Assert.Equal("id", Scalar(toCheck, "SELECT name FROM pragma_table_info('customer') WHERE pk = 1"));
			// The row kept its data through the change.
			Assert.Equal("Ann", Scalar(toCheck, "SELECT name FROM [customer] WHERE [id] = 1"));
		}

		[Fact]
		public void AddingMissingItemsMakesTheDatabaseToCheckLikeTheTemplate() {
			string template = Database(Customer, Orders);
			// price is VARCHAR here, active and orders are missing, and the two rows hold price as
			// the text '2.5' and '4'.
			string toCheck = Database("CREATE TABLE [customer] ([id] INT, [name] VARCHAR(50), [price] VARCHAR(50))", "INSERT INTO [customer] VALUES (1, 'Ann', '2.5')", "INSERT INTO [customer] VALUES (2, 'Bob', '4')");
			using (var comparer = new DBStructureCompare()) {
				CompareResult result = comparer.Compare(template, "", toCheck, "", true);
				Assert.Equal(CompareResult.DifferentTables | CompareResult.DifferentFields | CompareResult.DifferentRelations | CompareResult.CreatedTables | CompareResult.CreatedFields | CompareResult.CreatedRelations | CompareResult.Success, result);
				Assert.True(Logged(comparer, "Table created: orders"));
				Assert.True(Logged(comparer, "Field created: [active] [BIT]"));
				Assert.True(Logged(comparer, "Field datatype changed: [price] [DOUBLE]"));
				Assert.True(Logged(comparer, "Relation created: customer.id->orders.customer"));
			}
			// Trace: 2.5 + 4 = 6.5 over both rows, and the added active column reads 0 for rows
			// that existed before it.
			Assert.Equal(6.5, Scalar(toCheck, "SELECT sum([price]) FROM [customer] WHERE [active] = 0 AND [name] IN ('Ann', 'Bob')"));
			using (var comparer = new DBStructureCompare()) {
				// A fresh comparer on the changed file finds nothing left to differ or create.
				Assert.Equal(CompareResult.Identical | CompareResult.Success, comparer.Compare(template, "", toCheck, "", true));
				Assert.False(Logged(comparer, "NOT FOUND!"));
			}
		}

		[Fact]
		public void AddedFieldsTakeTheTemplatesDefaults() {
			// price has DEFAULT 2.5; day has type Date and no default.
			string template = Database("CREATE TABLE [customer] ([id] INT, [name] VARCHAR(50), [price] DOUBLE DEFAULT 2.5, [day] Date)");
			// name is INT here, so its type differs; price and day are missing; the one row has a
			// NULL name.
			string toCheck = Database("CREATE TABLE [customer] ([id] INT, [name] INT)", "INSERT INTO [customer] VALUES (1, NULL)");
			var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			// de-DE formats numbers with a comma as decimal separator; the final assert still
			// expects the default as 2.5.
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try {
				using (var comparer = new DBStructureCompare()) {
					// One adding pass gives only the field flags, with no table or relation flags.
					Assert.Equal(CompareResult.DifferentFields | CompareResult.CreatedFields | CompareResult.Success, comparer.Compare(template, "", toCheck, "", true));
					// A second pass on the same file finds it identical.
					Assert.Equal(CompareResult.Identical | CompareResult.Success, comparer.Compare(template, "", toCheck, "", true));
				}
			}
			finally {
				// Restored even when an assert throws, so the culture does not carry over to later
				// tests on this thread.
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
			}
			// price reads 2.5 from the template's default, and day stays NULL, giving 1.
			Assert.Equal("|2.5|1", Scalar(toCheck, "SELECT [name] || '|' || [price] || '|' || ([day] IS NULL) FROM [customer]"));
		}

		[Fact]
		public void RowsThatBreakTheTemplatesKeyFailTheCompareUnchanged() {
			// Two rows share id 1, so the template's key on id cannot be put on this table.
			string toCheck = Database("CREATE TABLE [customer] ([id] INT, [name] VARCHAR(50), [price] DOUBLE, [active] BIT)", "INSERT INTO [customer] VALUES (1, 'Ann', 2.5, 1)", "INSERT INTO [customer] VALUES (1, 'Bob', 4, 0)");
			using (var comparer = new DBStructureCompare()) {
				// Exactly ErrorDuringFieldCompare | Fail: neither Success nor Identical.
				Assert.Equal(CompareResult.ErrorDuringFieldCompare | CompareResult.Fail, comparer.Compare(Database(Customer), "", toCheck, "", true));
			}
			// Both rows are still there and no key was added.
			Assert.Equal("Ann,Bob", Scalar(toCheck, "SELECT group_concat([name]) FROM [customer] WHERE [id] = 1"));
			Assert.Equal(0L, Scalar(toCheck, "SELECT count(*) FROM pragma_table_info('customer') WHERE pk > 0"));
		}

		// The colour of the RTF's \cfN before the text, from its \colortbl.
		private static string ColourBefore(string rtf, string text) {
			// Only the text before the first occurrence is searched.
			string before = rtf.Substring(0, rtf.IndexOf(text));
			// The last \cfN before the text is the colour in force; with none, LastOrDefault gives
			// 0.
			int index = Regex.Matches(before, @"\\cf(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).LastOrDefault();
			// Entries are counted from 0, as \cfN counts them, so a table that opens with ';'
			// leaves entry 0 empty.
			return Regex.Match(rtf, @"\{\\colortbl\s*(.*?)\}").Groups[1].Value.Split(';')[index];
		}

		[Fact]
		public void SavedLogKeepsEachLinesColour() {
			// Customer only: customer is found and orders is missing.
			string toCheck = Database("CREATE TABLE [customer] ([id] INT, [name] VARCHAR(50), [price] DOUBLE, [active] BIT, CONSTRAINT pk_customer PRIMARY KEY ([id]))");
			using (var comparer = new DBStructureCompare()) {
				comparer.Compare(Database(Customer, Orders), "", toCheck, "", false);
				string path = Path.Combine(this._folder, "log.rtf");
				// false saves RTF, as the .rtf name and the colour table read below show.
				Assert.True(comparer.SaveLog(ref path, false));
				string rtf = File.ReadAllText(path);
				Assert.Equal("\\red255\\green0\\blue0", ColourBefore(rtf, "Table: orders NOT FOUND!"));
				Assert.Equal("\\red0\\green128\\blue0", ColourBefore(rtf, "Table: customer Found!"));
				// Summary lines such as this count stay black.
				Assert.Equal("\\red0\\green0\\blue0", ColourBefore(rtf, "Number of Tables in Template DB: 2"));

				string second = path;
				// The path now exists, so SaveLog writes log1.rtf, passes that name back through
				// ref, and leaves the first file as it was.
				Assert.True(comparer.SaveLog(ref second, false));
				Assert.Equal(Path.Combine(this._folder, "log1.rtf"), second);
				Assert.Equal(rtf, File.ReadAllText(path));

				string text = Path.Combine(this._folder, "log.txt");
				// true saves plain text, in which entries keep a four-space indent.
				Assert.True(comparer.SaveLog(ref text, true));
				Assert.Contains("    Table: orders NOT FOUND!", File.ReadAllLines(text));
			}
		}

		[Fact]
		public void FailedConnectionIsReportedAndTheComparerStillDisposes() {
			// Compare shows a modal message box: a timer on this thread closes it.
			var timer = new Timer { Interval = 200 };
			// A Windows Forms timer ticks on the thread that created it, through the message loop
			// that a modal box runs, so it can close the box.
			timer.Tick += (sender, e) => {
				// Copied first, since closing a form removes it from OpenForms while it is being
				// walked.
				foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) {
					form.Close();
				}
			};
			timer.Start();
			var comparer = new DBStructureCompare();
			// The template names a file that was never made; the result is exactly
			// ErrorDuringConnection, without Fail.
			Assert.Equal(CompareResult.ErrorDuringConnection, comparer.Compare(Path.Combine(this._folder, "missing.db"), "", Database(Customer), "", false));
			timer.Stop();
			// Disposed outside a using, after the timer stops; the test fails if Dispose throws.
			comparer.Dispose();
		}
	}
}
