// Stand-in for the phone's motion sensors, which this machine lacks: an accelerometer and a gyroscope,
// lying still face up unless set. Axes: x to the screen's right, y to its top, z out of it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Threading;

namespace MotionSource
{
	public static class PhoneSensors
	{
		public static Vector3 Acceleration = Vector3.UnitZ; // in g
		public static Vector3 Rotation; // in degrees per second
		public static OrientationSource Source;
		static Timer timer;

		public static void FillSensorList(ICollection<OrientationSource> sources)
		{
			foreach (OrientationSource source in new[] { OrientationSource.Best, OrientationSource.GyroscopeRaw, OrientationSource.Gyroscope, OrientationSource.GameRotationVector, OrientationSource.None }) {
				sources.Add(source);
			}
		}

		// Readings come with their time in microseconds, at a phone's interval in ms for the rate.
		public static void Start(OrientationSource source, SensorRefreshRate rate, Action<ulong, Vector3, Vector3> onReading)
		{
			Source = source;
			Stopwatch clock = Stopwatch.StartNew();
			timer = new Timer(state => onReading((ulong) clock.Elapsed.Ticks / 10, Acceleration, Rotation), null, 0, new[] { 1, 20, 66, 200 }[(int) rate]);
		}

		public static void Stop() => timer?.Dispose();
	}
}
