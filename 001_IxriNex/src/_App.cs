/*
 * Holds the app name and the AMP and TUNER strings, which WhoAmI uses as its display names.
 */
using System.ComponentModel.DataAnnotations; // Display

namespace IxriNex
{
    public static class App
    {
        public const string APP_NAME = "IxriNex";

        public const string WHOAMI_AMP = "AMP";
        public const string WHOAMI_TUNER = "TUNER";
    }

    public enum WhoAmI
    {
        [Display(Name = App.WHOAMI_AMP)] AMP = 1,
        [Display(Name = App.WHOAMI_TUNER)] TUNER = 2,
        /// <summary>
        /// BOTH is 3, which is the bitwise OR of AMP (1) and TUNER (2).
        /// </summary>
        [Display(Name = "BOTH")] BOTH = 3,
    }
}
