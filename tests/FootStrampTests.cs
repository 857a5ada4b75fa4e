/*
 * Drives FootStramp.Joystick against simulated DirectInput controllers and counts its OnFootStramp
 * and OnDeviceEject events. The counters use Interlocked so that increments from another thread
 * are not lost. Dispose stops polling before it detaches the pedal.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SlimDX.DirectInput;
using Xunit;

namespace Tests
{
    // The simulated controllers are shared by the whole process, so every test of the pedal is in
    // this one class, whose tests run one after another. Timings leave wide margins: a press needs
    // eight polls of 100 ms.
    public class FootStrampTests : IDisposable
    {
        readonly FootStramp.Joystick joystick = new FootStramp.Joystick(IntPtr.Zero);
        readonly SimulatedController pedal = SimulatedController.Attach("Pedal");
        int presses, ejects;

        public FootStrampTests()
        {
            joystick.OnFootStramp += (s, e) => Interlocked.Increment(ref presses);
            joystick.OnDeviceEject += (s, e) => Interlocked.Increment(ref ejects);
        }

        public void Dispose()
        {
            joystick.StopPolling();
            pedal.Detach();
        }

        static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Unlike a failing assertion, this returns the result of a final check after at most
            // 10 seconds, and the caller asserts on it.
            while (!condition() && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(20);
            return condition();
        }

        [Fact]
        public void FindJoysticksListsAttachedControllersOrNull()
        {
            SimulatedController second = SimulatedController.Attach("Gamepad");
            // Names come back in attach order. With nothing attached, the result is null rather
            // than an empty array.
            Assert.Equal(new[] { "Pedal", "Gamepad" }, joystick.FindJoysticks());
            second.Detach();
            pedal.Detach();
            Assert.Null(joystick.FindJoysticks());
        }

        [Fact]
        public void AcquireJoystickFindsTheControllerByName()
        {
            Assert.False(joystick.AcquireJoystick("Nope"));
            Assert.True(joystick.AcquireJoystick("Pedal"));
        }

        [Fact]
        public void OnFootStrampOncePerLongPress()
        {
            // A pedal already held when polling starts does not count, even after 1.6 seconds.
            pedal.Press();
            Assert.True(joystick.AcquireJoystick("Pedal"));
            joystick.StartPolling();
            Thread.Sleep(1600);
            Assert.Equal(0, presses);

            pedal.Release();
            Thread.Sleep(400);
            // A 200 ms press is too short to count.
            pedal.Press();
            Thread.Sleep(200);
            pedal.Release();
            Thread.Sleep(1200);
            Assert.Equal(0, presses);

            // A fresh press counts once, and holding it another 1.6 seconds adds nothing.
            pedal.Press();
            Assert.True(WaitFor(() => presses == 1));
            Thread.Sleep(1600);
            Assert.Equal(1, presses);

            pedal.Release();
            Thread.Sleep(400);
            // After a release, a new press counts again, and no eject is raised along the way.
            pedal.Press();
            Assert.True(WaitFor(() => presses == 2));
            Assert.Equal(0, ejects);
        }

        [Fact]
        public void OnDeviceEjectWhenDetachedWhilePolling()
        {
            Assert.True(joystick.AcquireJoystick("Pedal"));
            joystick.StartPolling();
            pedal.Detach();
            // Detaching while polling raises OnDeviceEject once. Later presses raise neither
            // event.
            Assert.True(WaitFor(() => ejects == 1));
            pedal.Press();
            Thread.Sleep(1500);
            Assert.Equal(1, ejects);
            Assert.Equal(0, presses);
        }

        [Fact]
        public void ReleaseJoystickUnacquires()
        {
            Assert.True(joystick.AcquireJoystick("Pedal"));
            joystick.UpdateStatus();
            joystick.ReleaseJoystick();
            // Reading the status works while the joystick is acquired but throws
            // InvalidOperationException after ReleaseJoystick.
            Assert.Throws<InvalidOperationException>(() => joystick.UpdateStatus());
        }
    }
}
