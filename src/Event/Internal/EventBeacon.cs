/*
 * Defines the version-1 "beacon" event, which carries the device-identifier and user-credential
 * params read from the shared managers at construction.
 */
using System;
using UnityEngine;
using DRAVETIA.Helper;
using DRAVETIA.Core;
using DRAVETIA.User;

namespace DRAVETIA.Event.Internal {
	internal class EventBeacon : EventEntity<EventBeacon> {	
		internal EventBeacon ():base("beacon") {	
			// Identifiers still being extracted at this point are not reflected in the value read
			// here.
			AddParam ("device_identifiers", CytaTo.Instance.DeviceManager.DeviceEntity.GetParam(DeviceEntity.REPR_DEVICE_IDENTIFIERS));
			AddParam ("user_credentials", CytaTo.Instance.UserManager.UserEntity.GetParam(UserEntity.REPR_USER_CREDENTIALS));
		}

		protected override int Version {
			get {
				return 1;
			}
		}
	}
			
}
