using System;
using System.Threading;
using SlimDX.DirectInput;

namespace FootStrampExample
{
    // Plays a foot pedal on the DirectInput stand-in: attaches it, holds it down long enough for
    // one press, releases and detaches it, and prints the events that FootStramp.Joystick raised.
    static class Program
    {
        static int Main()
        {
            SimulatedController pedal = SimulatedController.Attach("USB Foot Pedal");
            FootStramp.Joystick joystick = new FootStramp.Joystick(IntPtr.Zero);

            string[] names = joystick.FindJoysticks();
            Console.WriteLine("controllers: " + (names == null ? "(none)" : string.Join(", ", names)));
            Console.WriteLine("acquire \"USB Foot Pedal\": " + joystick.AcquireJoystick("USB Foot Pedal"));

            joystick.OnFootStramp += (s, e) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " OnFootStramp");
            joystick.OnDeviceEject += (s, e) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " OnDeviceEject");
            joystick.StartPolling();

            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " pedal down");
            pedal.Press();
            Thread.Sleep(2000);
            pedal.Release();
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " pedal up");
            Thread.Sleep(500);

            pedal.Detach();
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " pedal detached");
            Thread.Sleep(500);
            joystick.StopPolling();
            return 0;
        }
    }
}
