using System;

/// <summary>
/// Helpers for the native plug-in's pointers.
/// </summary>
public static class OdeWrapper
{
    /// <summary>
    /// The raw pointer behind a float pointer the plug-in returned, for Marshal.Copy.
    /// </summary>
    public static IntPtr ToIntPtr(this SWIGTYPE_p_float p)
    {
        return SWIGTYPE_p_float.getCPtr(p).Handle;
    }
}
