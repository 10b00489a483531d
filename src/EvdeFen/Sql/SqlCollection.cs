// SqlCollection<T>: the ordered list type used throughout the SQL syntax tree.
using System.Collections;
using System.Collections.Generic;

namespace EvdeFen.Sql {
	/// <summary>
	/// Wraps a List&lt;T&gt; so the syntax tree uses Size, Get and Set instead of list members. A
	/// bad index throws ArgumentOutOfRangeException, as List&lt;T&gt; does.
	/// </summary>
	public class SqlCollection<T> : IEnumerable<T> {
		private readonly List<T> items = new List<T>();

		public SqlCollection() { }
		/// <summary>
		/// Copies the elements of items into a new list, so later changes to the source sequence do
		/// not show here. A null argument makes AddRange throw.
		/// </summary>
		public SqlCollection(IEnumerable<T> items) { this.items.AddRange(items); }

		public int Size() { return items.Count; }
		public T Get(int index) { return items[index]; }
		public void Set(int index, T item) { items[index] = item; }
		public void Add(T item) { items.Add(item); }
		public void Insert(int index, T item) { items.Insert(index, item); }
		public void RemoveAt(int index) { items.RemoveAt(index); }
		public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
	}
}
