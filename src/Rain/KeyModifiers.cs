using System;

namespace Rain
{
    /// <summary>
    /// Modifier flags of a global hot key, with the values RegisterHotKey expects.
    /// </summary>
    [Flags]
    public enum KeyModifiers
    {
        Alt = 1,
        Control = 2,
        Shift = 4
    }
}
