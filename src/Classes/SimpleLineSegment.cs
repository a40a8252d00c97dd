/*
 * Holds a 3D segment as two endpoint vectors and derives points along it from a parameter alpha,
 * plus copies of the segment moved by a T3DTransform.
 */
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary.Classes
{
	public class SimpleLineSegment
	{

		private T3DVector _Start;
		private T3DVector _End;

		public SimpleLineSegment()
		{

		}

		public SimpleLineSegment(T3DVector start, T3DVector end)
		{
			_Start = start;
			_End = end;
		}

		public T3DVector Start
		{
			get { return _Start; }
			set { _Start = value; }
		}

		public T3DVector End
		{
			get { return _End; }
			set { _End = value; }
		}

		public T3DVector PointAlongLineSegment(double alpha)
		{
			return T3DVector.FindIntermediate(_Start, _End, alpha);
		}

		public T3DVector PointAlongLine(double alpha)
		{
			return T3DVector.FindIntermediateFull(_Start, _End, alpha);
		}

		/// <summary>
		/// Alpha outside 0..1 yields null rather than a point, so callers must null-check the
		/// result; inside that range it matches PointAlongLineSegment.
		/// </summary>
		public T3DVector PointAlongLineSegmentClipped(double alpha)
		{
			if (alpha < 0 || alpha > 1)
			{
				return null;
			}
			else
			{
				return T3DVector.FindIntermediate(_Start, _End, alpha);
			}
		}

		/// <summary>
		/// Transform and InvTransform both return a new segment and leave this one's endpoints
		/// untouched.
		/// </summary>
		public SimpleLineSegment Transform(T3DTransform transform)
		{
			return new SimpleLineSegment(
				transform.Transform(_Start),
				transform.Transform( _End));
		}

		public SimpleLineSegment InvTransform(T3DTransform transform)
		{
			return new SimpleLineSegment(
				transform.Invert(_Start),
				transform.Invert(_End));
		}

	}
}
