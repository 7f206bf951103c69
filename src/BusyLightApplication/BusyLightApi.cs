/*
 * Wraps one Busylight SDK instance, created by the constructor, with one method per presence
 * state, each making a single light, blink or alert call on it.
 */
using Busylight;

namespace BusyLightApplication
{
    public class BusyLightApi
    {
        /// <summary>
        /// Public, so callers can also reach the SDK directly, bypassing these methods.
        /// </summary>
        public SDK busyLightSDK;
        public BusyLightApi()
        {
            busyLightSDK = new SDK();
        }

        public void SetDnD()
        {
            // Passes explicit levels instead of a named color, unlike every other state.
            busyLightSDK.Light(100, 100, 100);
        }

        public void SetBusy()
        {
            busyLightSDK.Light(BusylightColor.Red);
        }

        public void SetAvailable()
        {
            busyLightSDK.Light(BusylightColor.Green);
        }

        public void SetRinging()
        {
            busyLightSDK.Blink(BusylightColor.Blue, 6, 6);
        }

        public void SetOff()
        {
            busyLightSDK.Light(BusylightColor.Off);
        }

        public void SetAway()
        {
            busyLightSDK.Light(BusylightColor.Yellow);
        }

        public void SetRingingWithSound(BusylightVolume busylightVolume)
        {
            // Adds a sound clip at the caller's chosen volume to the blue used by SetRinging.
            busyLightSDK.Alert(BusylightColor.Blue, BusylightSoundClip.LiftOff, busylightVolume);
        }
    }
}
