namespace Ixreza
{
    // Push notifications registration (AppManager.GetPushConfig, UpdatePushConfig)
    public class PushConfig
    {
        /// <summary>
        /// Initialised so the token is not null before one is assigned.
        /// </summary>
        public string token = "";
    }
}
