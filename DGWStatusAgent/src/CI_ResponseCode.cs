namespace DGWStatusAgent
{
    /// <summary>
    /// Success must stay zero and Rejected one to match the values carried in responses.
    /// </summary>
    public enum CI_ResponseCode
    {
        /// Indicates that the request was successful.
        Success = 0,
        /// Indicates that the request was unsuccessful.
        Rejected = 1
    };
}
