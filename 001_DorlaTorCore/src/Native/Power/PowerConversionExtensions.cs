/*
 * Casts raw int or uint display-state codes to POWER_DISPLAY_STATE without any range check.
 */
namespace DorlaTor.Core.Native.Power
{
    public static class PowerConversionExtensions
    {
        public static POWER_DISPLAY_STATE ToPowerDisplayState(this int value) => (POWER_DISPLAY_STATE)value;
        public static POWER_DISPLAY_STATE ToPowerDisplayState(this uint value) => (POWER_DISPLAY_STATE)value;
    }
}
