using System;

namespace DBStructureComparer {
	// Compare tells success from failure by (int)result < 0x80000: each ErrorDuring... member is a bit at or above it.
	[Flags]
	public enum CompareResult {
		/// <summary>
		/// A compare that runs through gives Success with Identical or with Different and Created
		/// bits; the tests show ErrorDuringConnection returned alone, without Fail.
		/// </summary>
		Identical = 0x1,
		Success = 0x2,
		Fail = 0x4,
		DifferentTables = 0x8,
		DifferentFields = 0x10,
		DifferentRelations = 0x20,
		DifferentQueries = 0x40,
		CreatedTables = 0x80,
		CreatedFields = 0x100,
		CreatedRelations = 0x200,
		CreatedQueries = 0x400,
		NoActionDuringTableCreation = 0x800,
		NoActionDuringFieldCreation = 0x1000,
		NoActionDuringRelationCreation = 0x2000,
		NoActionDuringQueryCreation = 0x4000,
		ErrorDuringConnection = 0x80000,
		ErrorDuringTableCompare = 0x100000,
		ErrorDuringTableCreation = 0x200000,
		ErrorDuringFieldCompare = 0x400000,
		ErrorDuringFieldCreation = 0x800000,
		ErrorDuringRelationCompare = 0x1000000,
		ErrorDuringRelationCreation = 0x2000000,
		ErrorDuringQueryCompare = 0x4000000,
		ErrorDuringQueryCreation = 0x8000000
	}
}
