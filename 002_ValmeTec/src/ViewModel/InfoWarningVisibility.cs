using System;

namespace ValmeTec.ViewModel
{
    /// <summary>
    /// Enum for setting the notification bar visibility. Hidden = hidden, Subtle = info, Loud = warning.
    /// </summary>
    public enum InfoWarningVisibility { Hidden, Subtle, Loud, };
}
