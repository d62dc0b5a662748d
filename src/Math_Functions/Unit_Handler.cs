/*
 * Converts degrees to radians; 180 degrees gives π.
 */
namespace Math_Functions
{
    public static class Unit_Handler
    {
        public static double deg_to_rad(double degrees)
        {
            return degrees * System.Math.PI / 180.0;
        }
    }
}
