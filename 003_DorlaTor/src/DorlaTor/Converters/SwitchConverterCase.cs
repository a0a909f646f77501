namespace DorlaTor.Converters
{
    /// <summary>
    /// One case of a SwitchConverter: when the value reads as When, the result is Then.
    /// </summary>
    public class SwitchConverterCase
    {
        public object When { get; set; }

        public object Then { get; set; }
    }
}
