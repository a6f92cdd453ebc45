/*
 * A list of fields whose PrimaryKeys property builds a new list, in list order, of the fields
 * flagged as part of the key.
 */
using System.Collections.Generic;

namespace DBStructureComparer{
	public class ComparerFieldList : List<ComparerField>{
		
		public ComparerFieldList() {}
		public ComparerFieldList(List<ComparerField> list):this() {
			this.AddRange(list);
		}
		
		public List<ComparerField> PrimaryKeys {
			get {
				List<ComparerField> result = new List<ComparerField>();
				foreach (ComparerField field in this) {
					if (field.IsPartOfKey) {
						result.Add(field);
					}
				}
				return result;
			}
		}
	}
}
