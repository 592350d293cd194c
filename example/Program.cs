// Shows GarvaTor at work on the stand-in for Windows' Bluetooth LE API: first the host's part
// (the toys in range), then the library used as a caller uses it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GarvaTor;
using Windows.Devices.Bluetooth;

// The host: a toy of an ordinary type, a solacepro, and a device whose uuid is foreign to the library.
var vibe = Toy(0xC0FFEE000001, "Vibe toy", "vb");
var solace = Toy(0xC0FFEE000002, "Solace toy", "sp");
// The headphones advertise a random uuid, unlike the toys, so the scan below waits for only two
// addToyEvent lines.
var headphones = new BluetoothLEDevice(0xC0FFEE000003, "Headphones", new[] { Guid.NewGuid() }, Guid.NewGuid());
BluetoothLEDevice.InRange.AddRange(new[] { vibe, headphones, solace });

var lib = RalbeVel.GetInstance();
var events = new ConcurrentQueue<string>();
// How many writes of each toy ShowReceived has already printed, so each call prints only the new
// ones.
var printed = new Dictionary<BluetoothLEDevice, int>();
void Print(string line)
{
    events.Enqueue(line);
    Console.WriteLine(line);
}
lib.addToyEvent += toy => Print($"addToyEvent: {toy.id} name={toy.name} mac={toy.mac} type={toy.type}");
lib.connectChangeEvent += (id, connected) => Print($"connectChangeEvent: {id} connected={connected}");
lib.eventsAPIevent += (id, type, hardwareType, value) => Print($"eventsAPIevent: {id} {type} hardwareType={hardwareType} value={value}");
lib.brilenorMessageEvent += (type, id) => Print($"brilenorMessageEvent: {type} {id}");

// support.csv is read from the executable's folder; its rows give each model its type and commands
// before the scan starts.
lib.InitSupport(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "support.csv")), status => Print($"InitSupport: {status}"));

lib.CheckBLEEnable(status => Print($"CheckBLEEnable: {status}"));
// The status comes through a callback, so wait for it before scanning.
WaitFor("CheckBLEEnable", () => events.Any(e => e.StartsWith("CheckBLEEnable")));

lib.StartBleDeviceWatcher();
WaitFor("the toys", () => events.Count(e => e.StartsWith("addToyEvent")) == 2);
lib.StopBleDeviceWatcher();

foreach (var toy in new[] { vibe, solace })
{
    lib.ConnectToy(toy.DeviceId);
    WaitFor("ConnectToy", () => events.Contains($"connectChangeEvent: {toy.DeviceId} connected=True"));
}

foreach (var toy in new[] { vibe, solace })
    Console.WriteLine($"GetSupportedCommandsById({toy.DeviceId}): {string.Join(", ", lib.GetSupportedCommandsById(toy.DeviceId))}");

lib.SendCommands(vibe.DeviceId, new[]
{
    new BrilenorCommand { commandType = BrilenorCommandType.VIBRATE, value = 10 },
    new BrilenorCommand { commandType = BrilenorCommandType.ROTATE, value = 5 }
});
ShowReceived("SendCommands", vibe, 2);

lib.SendCommandsToSolacePro(solace.DeviceId, new BrilenorSolaceProCommand { speedLevel = 60, strokeLow = 10, strokeHigh = 90 });
ShowReceived("SendCommandsToSolacePro", solace, 1);

lib.StartEventsAPI(vibe.DeviceId);
ShowReceived("StartEventsAPI", vibe, 2);
// Mode 1 chooses another start write on the solacepro model; it still takes two writes.
lib.StartEventsAPI(solace.DeviceId, 1);
ShowReceived("StartEventsAPI(mode 1)", solace, 2);

// Reports reach the library only while the toy's notifications are on, which ConnectToy turned on.
vibe.SendReport("Gser:4:0;");
solace.SendReport("H:10:50");
WaitFor("the reports", () => events.Count(e => e.StartsWith("eventsAPIevent")) == 2);

foreach (var toy in new[] { vibe, solace })
{
    lib.StopEventsAPI(toy.DeviceId);
    ShowReceived("StopEventsAPI", toy, 2);
}

foreach (var toy in new[] { vibe, solace })
{
    lib.Stop(toy.DeviceId);
    // Stop writes one zero-value command per supported command, so the expected count is the
    // length of that list.
    ShowReceived("Stop", toy, lib.GetSupportedCommandsById(toy.DeviceId).Length);
}

foreach (var toy in new[] { vibe, solace })
{
    lib.DisConnectToy(toy.DeviceId);
    WaitFor("DisConnectToy", () => !toy.NotificationsOn);
    Console.WriteLine($"DisConnectToy: {toy.Name} notifications on={toy.NotificationsOn}");
}

Console.WriteLine($"The host drops the link of {vibe.Name}.");
vibe.DropLink();
// Three connected=False lines: one from each DisConnectToy and one for the dropped link.
WaitFor("the dropped link", () => events.Count(e => e.EndsWith("connected=False")) == 3);

static BluetoothLEDevice Toy(ulong address, string name, string symbol)
{
    // The first four hex digits of the uuids spell the model symbol; the tail is one of the two
    // that the library accepts.
    string Uuid(string part) => string.Concat(symbol.Select(c => ((int)c).ToString("x2"))) + part + "-0000-1000-bbd5-a6920e4c5653";
    // For "vb" this gives 76620001-0000-1000-bbd5-a6920e4c5653; the read characteristic ends in
    // 0003 and the write one in 0002.
    var service = new Guid(Uuid("0001"));
    return new BluetoothLEDevice(address, name, new[] { service }, service, new Guid(Uuid("0003")), new Guid(Uuid("0002")));
}

static void WaitFor(string what, Func<bool> done)
{
    // SpinUntil gives false after 5000 ms; the example notes the timeout and goes on rather than
    // stopping.
    if (!SpinWait.SpinUntil(done, 5000))
        Console.WriteLine($"timed out waiting for {what}");
}

void ShowReceived(string step, BluetoothLEDevice toy, int writes)
{
    // This is 0 on a toy's first call, so every write it has received is shown.
    int before = printed.GetValueOrDefault(toy);
    WaitFor(step, () => toy.Received.Length >= before + writes);
    foreach (var bytes in toy.Received.Skip(before))
    {
        // Writes made only of printable ASCII are shown as text; others, such as the solacepro
        // frame with raw byte values, are shown in hex.
        var text = bytes.All(b => b >= 0x20 && b < 0x7F) ? Encoding.ASCII.GetString(bytes) : Convert.ToHexString(bytes);
        Console.WriteLine($"{step}: {toy.Name} received {text}");
    }
    printed[toy] = toy.Received.Length;
}
