/*
 * Wraps a table name. Equality ignores case, so a List.Contains lookup matches Orders against
 * ORDERS, while ordering uses a case-sensitive culture comparison.
 */
using System;

namespace DBStructureComparer {
    public class ComparerTable : IEquatable<ComparerTable>, IComparable<ComparerTable> {
        public ComparerTable(string name) {
            this.Name = name;
        }
        public string Name { get; private set; }

        #region IComparable<ComparerTable> Members

        public int CompareTo(ComparerTable other) {
            return string.Compare(this.Name, other.Name);
        }

        #endregion

        #region IEquatable<ComparerTable> Members

        /// <summary>
        /// The third argument, true, makes the name comparison ignore case.
        /// </summary>
        public bool Equals(ComparerTable other) {
            return string.Compare(this.Name, other.Name, true) == 0;
        }

        #endregion

        public override string ToString() {
            return this.Name;
        }
    }
}
