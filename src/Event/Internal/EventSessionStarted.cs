/*
 * Builds the version-1 sessionStarted event and adds timezone, clock offset and connection type at
 * construction. The Add methods attach credentials, identifiers and details, and each returns the
 * event for chaining.
 */
using System;
using DRAVETIA.Core;
using DRAVETIA.Helper;

namespace DRAVETIA.Event.Internal {
	internal sealed class EventSessionStarted : EventEntity<EventSessionStarted> {
		internal EventSessionStarted () : base ("sessionStarted") {	
			AddParam ("timezone", GetTimezone());
			AddParam ("clock_offset", GetClockOffset());
			AddParam ("connection_type", GetConnectionType());

		}

		protected override int Version {
			get {
				return 1;
			}
		}

		internal EventSessionStarted AddUserCredentials (object userCredentials) {
			AddParam ("user_credentials", userCredentials);

			return this;
		}

		internal EventSessionStarted AddDeviceIdentifiers (object deviceIdentifiers) {
			AddParam ("device_identifiers", deviceIdentifiers);

			return this;
		}

		internal EventSessionStarted AddDeviceDetails (object deviceDetails) {
			AddParam ("device_details", deviceDetails);

			return this;
		}

		private int GetClockOffset() {
			return 0;
		}

		private string GetConnectionType () {
			return Network.GetNetworkConnectionType().ToString().ToLowerInvariant();
		}

		private string GetTimezone () {
			// Uses whole hours of the local UTC offset, two digits plus "00": +2h gives UTC0200,
			// -5h gives UTC-0500, and +5:30 truncates to UTC0500.
			return string.Format ("UTC{0:00}00", (int)DateTimeOffset.Now.Offset.TotalHours);
		}
	}
}
