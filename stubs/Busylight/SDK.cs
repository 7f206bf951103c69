// Stand-in for Kuando's Busylight SDK (the USB light is a device that is not here).
// It holds only what BusyLightApi and RabbitMQHandler call, and each call writes one line
// to the console saying what the light now shows.
using System;

namespace Busylight
{
    public enum BusylightSoundClip
    {
        LiftOff
    }

    public enum BusylightVolume
    {
        Mute,
        Low,
        Middle,
        High
    }

    public class BusylightColor
    {
        public static readonly BusylightColor Red = new BusylightColor(100, 0, 0);
        public static readonly BusylightColor Green = new BusylightColor(0, 100, 0);
        public static readonly BusylightColor Blue = new BusylightColor(0, 0, 100);
        public static readonly BusylightColor Yellow = new BusylightColor(100, 100, 0);
        public static readonly BusylightColor Off = new BusylightColor(0, 0, 0);

        public BusylightColor(int red, int green, int blue)
        {
            RedRgbValue = red;
            GreenRgbValue = green;
            BlueRgbValue = blue;
        }

        public int RedRgbValue { get; }
        public int GreenRgbValue { get; }
        public int BlueRgbValue { get; }

        public override string ToString()
        {
            return $"red {RedRgbValue} green {GreenRgbValue} blue {BlueRgbValue}";
        }
    }

    public class SDK
    {
        public void Light(BusylightColor color)
        {
            Console.WriteLine($"Busylight: steady {color}");
        }

        public void Light(int red, int green, int blue)
        {
            Light(new BusylightColor(red, green, blue));
        }

        public void Blink(BusylightColor color, int onTime, int offTime)
        {
            Console.WriteLine($"Busylight: blinking {color} (on {onTime}, off {offTime})");
        }

        public void Alert(BusylightColor color, BusylightSoundClip soundClip, BusylightVolume volume)
        {
            Console.WriteLine($"Busylight: alert {color}, sound {soundClip} at {volume}");
        }
    }
}
