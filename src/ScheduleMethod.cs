/*
 * Pairs an action with a Ref that supplies its interval in seconds, for subscription to the
 * scheduler; Dispose drops both references.
 */
using System;
using DRAVETIA.Core;
using DRAVETIA.Helper;

namespace DRAVETIA {
	internal class ScheduleMethod : System.IDisposable {
		public Action method;
		public Ref<int> refToSchedulesSeconds;

		public void Dispose () {
			this.method = null;
			this.refToSchedulesSeconds = null;

			GC.SuppressFinalize(this);
		}
	}
}
