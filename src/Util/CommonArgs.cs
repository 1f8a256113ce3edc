using System;

namespace NSEC.Core.Util
{
    /// <summary>
    /// Carries no data beyond EventArgs.
    /// </summary>
    public class CommonArgs : EventArgs
    {
    }
}
