/*
 * Rotates 2D vectors and points about an origin or a center, returning System.Drawing.PointF
 * values.
 */
namespace ZalbeTra.Server.Core.WordImport.Gdi {
    public static class MathUtils {
        /// <summary>
        /// The angle is given in degrees and converted to radians, and each coordinate is rounded
        /// to four decimals. Rotating (1, 0) by 90 gives (0, 1) because the tiny float cosine
        /// residue rounds away.
        /// </summary>
        public static System.Drawing.PointF RotateVector2(System.Drawing.PointF vec, float angle) {
            angle *= 0.017453292f;
            float a = (float)System.Math.Cos((double)angle);
            float b = (float)System.Math.Sin((double)angle);
            float d = (float)System.Math.Round((double)(10000f * (vec.X * a - vec.Y * b))) / 10000f;
            float c = (float)System.Math.Round((double)(10000f * (vec.X * b + vec.Y * a))) / 10000f;
            return new System.Drawing.PointF(d, c);
        }

        /// <summary>
        /// Here the angle is already in radians and the results are not rounded; the point is
        /// shifted to the center, rotated, and shifted back.
        /// </summary>
        public static System.Drawing.PointF RotatePoint(float x, float y, float centerX, float centerY, float angle) {
            double a = System.Math.Cos((double)angle);
            double b = System.Math.Sin((double)angle);
            float c = x - centerX;
            float d = y - centerY;
            return new System.Drawing.PointF(centerX + (float)((double)c * a - (double)d * b), centerY + (float)((double)c * b + (double)d * a));
        }
    }
}
