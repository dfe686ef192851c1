namespace RenviRio.Parameters
{
    /// <summary>
    /// Settings for the Cumulus update storage. All are optional strings and are null when absent.
    /// </summary>
    public class CumulusUpdateSettings
    {
        /// <summary>
        /// from AWS
        /// </summary>
        public string IdentityPoolId { get; set; }
        /// <summary>
        /// from AWS
        /// </summary>
        public string Bucket { get; set; }
        /// <summary>
        /// from AWS
        /// </summary>
        public string RegionEndpoint { get; set; }
    }
}
