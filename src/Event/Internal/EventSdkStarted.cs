/*
 * Declares the version-1 sdkStarted event, which has no extra parameters.
 */
using System;

namespace DRAVETIA.Event.Internal {
	internal class EventSdkStarted : EventEntity<EventSdkStarted>{
		internal EventSdkStarted ():base("sdkStarted") {	
		}

		protected override int Version {
			get {
				return 1;
			}
		}
	}
}
