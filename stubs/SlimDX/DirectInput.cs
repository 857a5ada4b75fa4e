// Stand-in for SlimDX's DirectInput (Windows DirectX), which this machine does not have: it
// enumerates and reads simulated game controllers instead of real devices. SimulatedController
// plays the device's part for tests and examples: attach one by name, press and release its first
// button, detach it.
using System;
using System.Collections.Generic;

namespace SlimDX.DirectInput
{
    public enum DeviceClass { GameControl }

    public enum DeviceEnumerationFlags { AttachedOnly }

    public class DeviceInstance
    {
        internal DeviceInstance(Guid instanceGuid, string instanceName)
        {
            InstanceGuid = instanceGuid;
            InstanceName = instanceName;
        }

        public Guid InstanceGuid { get; private set; }
        public string InstanceName { get; private set; }
    }

    public class DirectInput
    {
        /// <summary>
        /// Both arguments are ignored in this stub, which returns every attached simulated
        /// controller. DirectInput instead enumerates only devices of the requested class and
        /// honours the enumeration flags.
        /// </summary>
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags enumerationFlags)
        {
            List<DeviceInstance> devices = new List<DeviceInstance>();
            foreach (SimulatedController controller in SimulatedController.Attached())
                devices.Add(controller.Instance);
            return devices;
        }
    }

    public class Joystick
    {
        private readonly SimulatedController controller;
        private bool acquired;

        public Joystick(DirectInput directInput, Guid instanceGuid)
        {
            controller = SimulatedController.Find(instanceGuid);
            if (controller == null)
                throw new InvalidOperationException("Device not attached.");
        }

        public DeviceInstance Information
        {
            get { return controller.Instance; }
        }

        public void Acquire()
        {
            if (!controller.IsAttached)
                throw new InvalidOperationException("Device not attached.");
            acquired = true;
        }

        public void Unacquire()
        {
            acquired = false;
        }

        /// <summary>
        /// Throws, as DirectInput does, once the device is detached or not acquired.
        /// </summary>
        public void Poll()
        {
            if (!acquired)
                throw new InvalidOperationException("Device not acquired.");
            if (!controller.IsAttached)
                throw new InvalidOperationException("Input lost: device detached.");
        }

        public JoystickState GetCurrentState()
        {
            return new JoystickState(controller.IsPressed);
        }
    }

    public class JoystickState
    {
        private readonly bool[] buttons = new bool[128];

        internal JoystickState(bool firstButton)
        {
            buttons[0] = firstButton;
        }

        public bool[] GetButtons()
        {
            return (bool[])buttons.Clone();
        }
    }

    /// <summary>
    /// A simulated game controller with one button that matters, the first.
    /// </summary>
    public class SimulatedController
    {
        private static readonly List<SimulatedController> attached = new List<SimulatedController>();

        private volatile bool isAttached = true;
        private volatile bool isPressed;

        private SimulatedController(string name)
        {
            Instance = new DeviceInstance(Guid.NewGuid(), name);
        }

        internal DeviceInstance Instance { get; private set; }
        internal bool IsAttached { get { return isAttached; } }
        internal bool IsPressed { get { return isPressed; } }

        public static SimulatedController Attach(string name)
        {
            SimulatedController controller = new SimulatedController(name);
            lock (attached)
                attached.Add(controller);
            return controller;
        }

        public void Press() { isPressed = true; }

        public void Release() { isPressed = false; }

        public void Detach()
        {
            isAttached = false;
            lock (attached)
                attached.Remove(this);
        }

        internal static List<SimulatedController> Attached()
        {
            lock (attached)
                return new List<SimulatedController>(attached);
        }

        internal static SimulatedController Find(Guid instanceGuid)
        {
            return Attached().Find(c => c.Instance.InstanceGuid == instanceGuid);
        }
    }
}
