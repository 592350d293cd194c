// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Enumeration), so that
// GarvaTor builds where there is no Windows. RalbeVel names this namespace in a using only.
namespace Windows.Devices.Enumeration
{
}
