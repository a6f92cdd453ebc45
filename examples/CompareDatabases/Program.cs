/*
 * Checks the second database against the template named first, adding missing items only when a
 * fourth argument equals "add", then prints the result flags and saves the log.
 */
using System;
using System.IO;
using DBStructureComparer;

namespace CompareDatabases {
	// CompareDatabases <template> <database to check> <log file> [add]
	public static class Program {
		public static int Main(string[] args) {
			if (args.Length < 3) {
				Console.WriteLine("Usage: CompareDatabases <template> <database to check> <log file> [add]");
				return 2;
			}
			using (var comparer = new DBStructureCompare()) {
				CompareResult result = comparer.Compare(args[0], "", args[1], "", args.Length > 3 && args[3] == "add");
				Console.WriteLine(result);
				string path = Path.GetFullPath(args[2]);
				// SaveLog may rewrite path, so the message shows the file actually written.
				if (comparer.SaveLog(ref path, false)) {
					Console.WriteLine("Log saved to " + path);
				}
			}
			return 0;
		}
	}
}
