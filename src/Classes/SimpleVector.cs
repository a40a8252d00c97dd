/*
 * A plain 3-component vector whose x, y and z properties read and write the public array v, with
 * arithmetic that allocates a new vector for each result.
 */
using System;

namespace Galmevo.EVLibrary.Classes
{
	public class SimpleVector
	{
		public double x { get {return v[0];} set {v[0] = value;} }
		public double y { get {return v[1];} set {v[1] = value;} }
		public double z { get {return v[2];} set {v[2] = value;} }
		/// <summary>
		/// Public, so replacing this array changes what x, y and z see; the properties need at
		/// least three elements.
		/// </summary>
		public double[] v = new double[3];

		public SimpleVector(double x, double y, double z)
		{
			v[0] = x;
            v[1] = y;
            v[2] = z;
		}

		/// <summary>
		/// Copies the three values into a fresh array, so the copy does not share v with sv.
		/// </summary>
		public SimpleVector(SimpleVector sv) : this(sv.x, sv.y, sv.z)
		{

		}

		public static SimpleVector operator +(SimpleVector a, SimpleVector b)
		{
			return new SimpleVector(a.v[0] + b.v[0], a.v[1] + b.v[1], a.v[2] + b.v[2]);
		}

		public static SimpleVector operator -(SimpleVector a, SimpleVector b)
		{
			return new SimpleVector(a.v[0] - b.v[0], a.v[1] - b.v[1], a.v[2] - b.v[2]);
		}

		public static SimpleVector operator *(double a, SimpleVector b)
		{
			return new SimpleVector(a * b.v[0], a * b.v[1], a * b.v[2]);
		}

		public static double DotProduct(SimpleVector a, SimpleVector b)
		{
			return a.v[0] * b.v[0] + a.v[1] * b.v[1] + a.v[2] * b.v[2];
		}

		public static SimpleVector CrossProduct(SimpleVector a, SimpleVector b)
		{
			// Right-handed: the X axis crossed with the Y axis gives the Z axis.
			return new SimpleVector(a.v[1] * b.v[2] - a.v[2] * b.v[1], a.v[2] * b.v[0] - a.v[0] * b.v[2], a.v[0] * b.v[1] - a.v[1] * b.v[0]);
		}

		public double Magnitude()
		{
			return Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
		}

		public double MagnitudeSqr()
		{
			return v[0] * v[0] + v[1] * v[1] + v[2] * v[2];
		}

	}
}
