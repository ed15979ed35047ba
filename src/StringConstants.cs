namespace RKIWeb
{
    /// <summary>
    /// Text constants of the web requests.
    /// </summary>
    public static class StringConstants
    {
        /// <summary>
        /// Leads the receipt requests that ProcessRKI_IDG2 posts, as "45353480" leads its first
        /// request.
        /// </summary>
        public const string WEB_LOCATE_PATH = "45353580";
    }
}
