namespace SolveVio
{
    /// <summary>
    /// One preset entry: a parameter, its sub-parameter (the band field for EQ1 to EQ5) and value.
    /// </summary>
    public class PresetParam
    {
        public PresetParam(ParamType param, SubParamType subParam, double value)
        {
            Param = param;
            SubParam = subParam;
            Value = value;
        }

        public ParamType Param { get; }
        public SubParamType SubParam { get; }
        public double Value { get; }
    }
}
