/*
 * Declares the version-1 sdkStopped event, which has no extra parameters.
 */
using System;

namespace DRAVETIA.Event.Internal {
	internal class EventSdkStopped : EventEntity<EventSdkStopped>{
		internal EventSdkStopped ():base("sdkStopped") {	
		}

		protected override int Version {
			get {
				return 1;
			}
		}
	}
}
