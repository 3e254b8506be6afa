/*
 * Owns the single DeviceEntity. On the first LoadDeviceIdentifiers call only, it forwards the
 * entity's event to this manager's event and starts extraction.
 */
using DRAVETIA.Core;

namespace DRAVETIA {
	internal class DeviceManager {
		internal System.Action<DeviceEntity> OnDeviceIdentifiersExtracted = delegate { };

		internal DeviceManager () {
			this.DeviceEntity = new DeviceEntity ();
		}

		internal DeviceEntity DeviceEntity {
			get;
			private set;
		}

		internal void LoadDeviceIdentifiers () {
			if (!this.identifiersLoaded) {
				this.identifiersLoaded = true;
				// This subscribes the delegate value held at this moment, so handlers added to
				// OnDeviceIdentifiersExtracted after this call are not forwarded.
				this.DeviceEntity.OnDeviceIdentifiersExtracted += OnDeviceIdentifiersExtracted;
				this.DeviceEntity.ExtractDeviceIdentifiers ();
			}
		}

		private bool identifiersLoaded = false;
	}
}
