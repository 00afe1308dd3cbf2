namespace Rain
{
    /// <summary>
    /// Unit of a problem time limit option; UNDEFINE marks the rows without a number.
    /// </summary>
    public enum TimeScale
    {
        UNDEFINE,
        SECOND,
        MINUTE
    }
}
