/*
 * Parallel tables of serial speeds: BoudrateName[i] labels Boudrate[i], and the configured
 * SerialSpeed indexes both, e.g. index 9 gives "115.2k" and 115200.
 */
namespace Communication
{
    public class BoudrateConst
    {
        public static string[] BoudrateName = { "2400", "4800", "9600", "14.4k", "19.2k", "28.8k", "38.4k"
            , "57.6k", "76.8k", "115.2k", "230.4k", "250k", "0.5M" };
        public static uint[] Boudrate = {2400U, 4800U, 9600U, 14400U, 19200U, 28800U, 38400U, 57600U,
            76800U, 115200U, 230400U, 250000U, 500000U };
    }
}
