/*
 * Angle constants in radians: a quarter turn and a full turn.
 */
using System;

namespace Galmevo.Utils
{
    public static class Constants
    {
        public const double HALF_PI = Math.PI / 2.0;
        public const double TWO_PI = Math.PI * 2.0;
    }
}
