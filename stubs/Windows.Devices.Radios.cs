// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Radios), so that GarvaTor
// builds and runs where there is no Windows. The Windows SDK replaces it on Windows.
using System.Collections.Generic;
using Windows.Foundation;

namespace Windows.Devices.Radios
{
    public enum RadioKind { Other, Bluetooth }

    public enum RadioState { On, Off }

    public class Radio
    {
        /// <summary>
        /// The host's radios, which GetRadiosAsync lists: one Bluetooth radio, switched on, until a
        /// caller playing the host changes it.
        /// </summary>
        public static readonly List<Radio> Radios = new List<Radio> { new Radio { Kind = RadioKind.Bluetooth, State = RadioState.On } };

        public RadioKind Kind { get; set; }

        public RadioState State { get; set; }

        public static IAsyncOperation<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            return new AsyncOperation<IReadOnlyList<Radio>>(Radios.ToArray());
        }
    }
}
