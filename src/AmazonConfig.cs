/*
 * Holds the four Cognito and IoT settings that a login reads. Each one defaults to an empty
 * string.
 */
namespace CredentialsAws
{
    public class AmazonConfig
    {
        public string AmazonIotEndpoint { get; set; } = string.Empty;
        public string AmazonUserPoolID { get; set; } = string.Empty;
        public string AmazonApplicationID { get; set; } = string.Empty;
        public string AmazonIdentityPoolId { get; set; } = string.Empty;
    }
}
