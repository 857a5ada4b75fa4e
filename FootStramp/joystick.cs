using System;
using SlimDX.DirectInput;
using System.Timers;

namespace FootStramp
{
    public class Joystick
    {
        /// <summary>
        /// Created by AcquireJoystick; poll, UpdateStatus and ReleaseJoystick all require it to be
        /// set first.
        /// </summary>
        private SlimDX.DirectInput.Joystick joystickDevice;
        private JoystickState state;
        private IntPtr hWnd;
        private Timer pollTime;
        /// <summary>
        /// Latch that is true while the current press has already been reported (or was held at
        /// acquire time); UpdateStatus clears it once button 0 is released, so each press raises at
        /// most one OnFootStramp.
        /// </summary>
        private bool bRaiseFootEvent;

        /// <summary>
        /// Only button 0 of the device is tracked.
        /// </summary>
        private bool[] buttons = new bool[1];
        private string[] systemJoysticks;

        /// <summary>
        /// Counts consecutive 100 ms ticks with an unreported press; reset whenever that condition
        /// breaks.
        /// </summary>
        private int filterNoise;

        public event EventHandler OnFootStramp;
        public event EventHandler OnDeviceEject;

        public bool[] Buttons
        {
            get { return this.buttons; }
        }

        public Joystick(IntPtr window_handle)
        {
            this.hWnd = window_handle;
            // The timer is created stopped, so no ticks happen until StartPolling.
            this.pollTime = new Timer(100);
            this.pollTime.Enabled  = false;
            this.pollTime.Stop();

            this.pollTime.Elapsed += new ElapsedEventHandler(pollTime_Elapsed);
            
            
        }

        public string[] FindJoysticks()
        {
            // Stays null when no attached game controller exists; exceptions are swallowed, so the
            // caller gets whatever was built before the failure.
            this.systemJoysticks = null;

            try
            {
                DirectInput directInput = new DirectInput();
                var devices = directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly);

                if (devices.Count > 0)
                {
                    this.systemJoysticks = new string[devices.Count];

                    int i = 0;

                    // Fills the array from the same enumeration that sized it.
                    foreach (DeviceInstance deviceInstance in devices)
                    {
                        SlimDX.DirectInput.Joystick device = new SlimDX.DirectInput.Joystick(directInput, deviceInstance.InstanceGuid);
                        this.systemJoysticks[i] =  device.Information.InstanceName;
                        i++;
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return this.systemJoysticks;
        }

        private void poll()
        {

            // Poll refreshes the device before its state is read into the shared state field.
            this.joystickDevice.Poll();
            this.state = this.joystickDevice.GetCurrentState();
        }

        /// <summary>
        /// Aquire the joystick
        /// </summary>
        /// <param name="name">instance name of the device</param>
        /// <returns>true, if the aquiring was successfull</returns>
        public bool AcquireJoystick(String name)
        {

            try
            {
                
                DirectInput directInput = new DirectInput();

                bool foundIt = false;

                var devices = directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly);
                foreach (DeviceInstance deviceInstance in devices)
                {
                    // Exact instance-name match; the first matching device is acquired and the
                    // search stops.
                    if (deviceInstance.InstanceName == name)
                    {
                        foundIt = true;
                        this.joystickDevice = new SlimDX.DirectInput.Joystick(directInput, deviceInstance.InstanceGuid);
                        this.joystickDevice.Acquire();
                        break;
                    }
                }

                if (foundIt == false)
                    return false;

                // Reading the state right away lets the latch start as the current button state,
                // so a button already held at acquire time fires only after it is released and
                // pressed again.
                this.UpdateStatus();
                this.bRaiseFootEvent = this.buttons[0];

            }
            catch (System.Exception)
            {
                // Any DirectInput failure during lookup or acquire is reported as false rather
                // than thrown.
                return false;
            }

            /**
             * Everything was fine
             */
            return true;

        }

        /// <summary>
        /// Release the joystick
        /// </summary>
        public void ReleaseJoystick()
        {
            this.joystickDevice.Unacquire();
        }

        public void UpdateStatus()
        {
            this.poll();

            bool[] bs = state.GetButtons();

            // State is overwritten each tick without locking, and UpdateStatus runs on timer
            // threads.
            buttons[0] = bs[0];

            /**
             * if the stramp button is not pressed anymore
             * we can raise another event
             */
            if (!buttons[0])
                bRaiseFootEvent = false;

        }

        public  void StartPolling()
        {
            this.pollTime.Enabled = true;
            this.pollTime.Start();
        }

        public void StopPolling()
        {
            this.pollTime.Stop();
            this.pollTime.Enabled = false;
        }

        private void pollTime_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                UpdateStatus();

                // Non-short-circuit & evaluates every operand; with no subscriber the counter
                // never builds up.
                if (OnFootStramp != null & this.buttons[0] & !this.bRaiseFootEvent)
                {
                    filterNoise++;

                    // Debounce: the press must survive more than 7 ticks, so with the 100 ms
                    // interval the event fires on the 8th consecutive tick, about 800 ms after the
                    // press is first seen.
                    if (filterNoise > 7)
                    {
                        filterNoise = 0;
                        this.OnFootStramp(this, e);
                        this.bRaiseFootEvent = true;
                    }
                }
                else
                {
                    filterNoise = 0;
                }
            }
            catch (System.Exception)
            {
                // Any exception while polling, for example from a removed device or polling before
                // acquire, stops the timer and is reported as an eject.
                this.pollTime.Stop();
                this.pollTime.Enabled = false;
                if (OnDeviceEject != null)
                    this.OnDeviceEject(this, e);
            }
        }
    }
}
