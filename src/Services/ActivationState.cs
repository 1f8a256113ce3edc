namespace NSEC.Core.Services
{
    public enum ActivationState
    {
        /// <summary>
        /// NotYet, 0, is what ActivationInfo starts with.
        /// </summary>
        NotYet = 0,
        Trial,
        Activated
    }
}
