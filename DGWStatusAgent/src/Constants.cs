namespace DGWStatusAgent
{
    internal static class Constants
    {
        /// Defines the oldest M-NIS protocol supported by the publication.
        public const byte CI_OLDEST_PROTOCOL_VERSION = 2;
        /// Defines the current M-NIS protocol supported by the publication.
        public const byte CI_CURRENT_PROTOCOL_VERSION = 2;

    }
}
