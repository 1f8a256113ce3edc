namespace NSEC.Core.Services
{
    /// <summary>
    /// The console's application code. It activates nothing: the state stays what logon reports.
    /// </summary>
    public class Activation
    {
        private static Activation instance;

        public static Activation GetInstance()
        {
            return instance ?? (instance = new Activation());
        }

        private Activation()
        {
        }

        /// <summary>
        /// The product GUID kept in the registry, also stored for Broadcast.
        /// </summary>
        public string GetApplicationCode()
        {
            string guid = Helper.GetProductGUID();
            AppProfile.ActivationState.Guid = guid;
            return guid;
        }
    }
}
