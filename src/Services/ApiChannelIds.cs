namespace MobileDeviceManager.Services
{
    /// <summary>
    /// Canonical <c>Channel</c> query values accepted by the embedded API.
    /// </summary>
    public static class ApiChannelIds
    {
        /// <summary>
        /// Values are all lowercase; any comparison made elsewhere must match this casing or use a
        /// case-insensitive compare.
        /// </summary>
        public const string DraftManager = "draftmanager";
        public const string Elm = "elm";
        public const string Gala = "gala";
        public const string Device = "device";
    }
}
