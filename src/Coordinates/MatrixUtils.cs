/*
 * Holds geographic positions and converts between UTM and latitude/longitude on the WGS84
 * ellipsoid using series expansions. EVGeoCoordinate stores longitude, latitude and altitude, and
 * when built from a T3DVector it maps X to longitude, Y to latitude and Z to altitude. EVUTMCalc
 * fixes the zone's central meridian, in radians, and the false easting and northing in its
 * constructor, and both conversions read these settings. UtmToGeo returns degrees, and GeoToUTM
 * expects degrees.
 */
using System;

namespace Galmevo.EVLibrary.Coordinates
{
    public class EVGeoCoordinate
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public double Altitude { get; set; }

        public EVGeoCoordinate() { }

        public EVGeoCoordinate(T3DVector coord)
        {
            this.Latitude = coord.Y;
            this.Longitude = coord.X;
            Altitude = coord.Z;
        }

        public EVGeoCoordinate(double longitude, double latitude, double altitude)
        {
            this.Latitude = latitude;
            this.Longitude = longitude;
            Altitude = altitude;
        }
    }

    public class EVUTMCalc
    {
        public bool NorthHemisphere { get; set; }
        public double FalseNorthing { get; set; }
        public double FalseEasting { get; set; }
        public int ZoneNumber { get; set; }

        public double ReciporcalFlattening { get; set; }
        public double EquatorialRadius { get; set; }
        public double Scaling { get; set; }
        public double CentralMeridian { get; set; }

        public const double RECIPROCAL_FLAT = 298.257223563;
        public const double EQ_RADIUS = 6378137;
        public const double SCALING = 0.9996;

        public EVUTMCalc(int zone, bool north)
        {
            ReciporcalFlattening = RECIPROCAL_FLAT;
            EquatorialRadius = EQ_RADIUS;
            Scaling = SCALING;

            NorthHemisphere = north;
            FalseNorthing = 0;
            // Southern hemisphere northings carry a 10,000,000 m false northing.
            if (!north) FalseNorthing = 10000000;
            ZoneNumber = zone;
            // Example: zone 30 gives −3°, zone 31 gives +3°, zone 1 gives −177° and zone 60 gives
            // +177°, each stored in radians.
            if (zone <= 30)
                CentralMeridian = (-((3.0 + 6.0 * (30 - zone)) * Math.PI / 180.0));
            else
                CentralMeridian = (((3.0 + 6.0 * (zone - 31)) * Math.PI / 180.0));

            FalseEasting = 500000;
        }

        public void UtmToGeo(double easting, double northing, out double latitude, out double longitude)
        {
            double flat = 1 / ReciporcalFlattening;
            double m0, m1, m2, m3;
            double e6, e4, ecc_prime, e2;
            // e2 is the first eccentricity squared, f(2 - f); e4 and e6 are the 4th and 6th powers
            // of the eccentricity that the series coefficients expect.
            e2 = flat * (2 - flat);
            e4 = e2 * e2;
            e6 = e4 * e2;

            // Removes the false northing and the scale factor to get the meridian distance from
            // the equator.
            m0 = (northing - FalseNorthing) / Scaling;
            double mu_1, n, n1, E, c, a, b, d, phi1;
            // Divides by the leading term of the meridian arc series to get the rectifying
            // latitude in radians.
            mu_1 =
        m0 / EquatorialRadius
        /
        (1 - e2 / 4 - 3 * e4 / 64 - 5 * e6 / 256);
            n = (1 - Math.Sqrt(1 - e2)) / (1 + Math.Sqrt(1 - e2));
            // A series in n turns the rectifying latitude into the footpoint latitude phi1, on
            // which the correction terms below are evaluated.
            phi1 =
                mu_1
                + (3.0 * n / 2 - 27.0 * (n * n * n) / 32) * Math.Sin(2 * mu_1)
                + (21.0 * (n * n) / 16 - 55.0 * (n * n * n * n) / 32) * Math.Sin(4 * mu_1)
                + (151.0 * (n * n * n) / 96) * Math.Sin(6 * mu_1)
                + (1097.0 * (n * n * n * n) / 512) * Math.Sin(8 * mu_1);

            ecc_prime = e2 * (1 - (e2 * e2));
            n1 = ecc_prime * Math.Cos(phi1) * Math.Cos(phi1);
            c = Math.Tan(phi1) * Math.Tan(phi1);
            // d is the meridian radius of curvature and b the prime vertical radius, both at phi1.
            d = EquatorialRadius * (1 - e2) / Math.Pow(1 - e2 * Math.Sin(phi1) * Math.Sin(phi1), 1.5);
            b = EquatorialRadius / Math.Sqrt(1 - e2 * Math.Sin(phi1) * Math.Sin(phi1));
            // The easting offset from the central meridian is expressed in units of b and
            // unscaled.
            a = ((easting - FalseEasting) / b) / Scaling;
            latitude = (phi1 - (((b * Math.Tan(phi1)) / d) * ((a * a) / 2 - (5 + 3 * c + 10 * n1 - 4 * n1 * n1 - 9 * ecc_prime) * (a * a * a * a) / 24 + (61 + 90 * c + 298 * n1 + 45 * c * c - 3 * (n1 * n1) - 252 * ecc_prime) * (a * a * a * a * a * a) / 720))) * 180.0 / Math.PI;
            // The longitude offset is added to the central meridian in radians before converting
            // the result to degrees.
            longitude = (CentralMeridian + (a - (1 + 2 * c + n1) * (a * a * a) / 6 + (5 - 2 * n1 + 28 * c - 3 * (n1 * n1) + 8 * ecc_prime + 24 * (c * c)) * (a * a * a * a * a) / 120) / Math.Cos(phi1)) * 180.0 / Math.PI;
        }

        public void GeoToUTM(double latitude, double longitude, out double easting, out double northing)
        {
            double phi1_rad, lambda_rad, N1, psi, deltaLam, s, c, T1, e2;
            double flat;
            flat = 1 / ReciporcalFlattening;
            e2 = flat * (2 - flat);
            double e4, e6;
            e4 = e2 * e2;
            e6 = e4 * e2;
            // The inputs are converted to radians because CentralMeridian is already stored in
            // radians.
            phi1_rad = latitude * Math.PI / 180.0;
            lambda_rad = longitude * Math.PI / 180.0;
            // N1 is the prime vertical radius divided by EquatorialRadius, so it is dimensionless.
            N1 = 1 / Math.Sqrt(1 - e2 * Math.Sin(phi1_rad) * Math.Sin(phi1_rad));
            // The longitude difference from the central meridian is scaled by cos(latitude) to
            // give the series variable.
            deltaLam = (lambda_rad - CentralMeridian) * Math.Cos(phi1_rad);
            // s is the meridian arc length from the equator divided by EquatorialRadius.
            s = (1 - e2 / 4.0 - 3 * e4 / 64.0 - 5 * e6 / 256.0) * phi1_rad - (3 * e2 / 8.0 + 3 * e4 / 32.0 + 45 * e6 / 1024.0) * Math.Sin(2 * phi1_rad) + (15 * e4 / 256.0 + 45 * e6 / 1024.0) * Math.Sin(4 * phi1_rad) - (35 * e6 / 3072.0) * Math.Sin(6 * phi1_rad);
            T1 = Math.Tan(phi1_rad) * Math.Tan(phi1_rad);
            // psi is the second eccentricity squared, e2/(1 − e2), multiplied by cos²(latitude).
            psi = e2 / (1 - e2) * Math.Cos(phi1_rad) * Math.Cos(phi1_rad);
            // The easting is measured from the central meridian and shifted by the 500,000 m false
            // easting.
            easting =
                FalseEasting
                + Scaling
                    * EquatorialRadius
                    * N1
                    * (
                        deltaLam
                        + (1 - T1 + psi) * (deltaLam * deltaLam * deltaLam) / 6.0
                        + (5 - 18 * T1 + T1 * T1)
                            * (deltaLam * deltaLam * deltaLam * deltaLam * deltaLam)
                            / 120.0
                    );
            northing =
                FalseNorthing
                + Scaling
                    * EquatorialRadius
                    * (
                        s
                        + N1
                            * Math.Tan(phi1_rad)
                            * (
                                (deltaLam * deltaLam) / 2.0
                                + (5.0 - T1 + 9.0 * psi + 4.0 * psi * psi)
                                    * (deltaLam * deltaLam * deltaLam * deltaLam)
                                    / 24.0
                                + (
                                    61.0
                                    - 58.0 * T1
                                    + T1 * T1
                                )
                                    * (
                                        deltaLam
                                        * deltaLam
                                        * deltaLam
                                        * deltaLam
                                        * deltaLam
                                        * deltaLam
                                    )
                                    / 720.0
                            )
                    );
        }
    }
}
