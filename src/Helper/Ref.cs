/*
 * Wraps a getter, so each read of Value fetches the current value from its source.
 */
using System;

namespace DRAVETIA.Helper {
	public class Ref<T> {
		private Func<T> getter;
		private Action<T> setter;

		public Ref (Func<T> getter, Action<T> setter) {
			this.getter = getter;
			this.setter = setter;
		}

		public T Value {
			get { return getter(); }
		}
	}
}
