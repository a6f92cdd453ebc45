/*
 * Four outcomes a non-query step can report: nothing done, success, failure, changed.
 */
namespace DBStructureComparer {
	public enum NonQueryResult {
		NoAction,
		Success,
		Fail,
		Changed
	}
}
