/*
 * Each GetCredentials call blocks on GetId and then GetCredentialsForIdentity and returns fresh
 * keys, whereas the SDK's CognitoAWSCredentials caches them until they expire.
 */
using Amazon.CognitoIdentity.Model;
using Amazon.Runtime;
using Amazon.SecurityToken;

// Stand-in for AWSSDK.CognitoIdentity.
namespace Amazon.CognitoIdentity
{
    public class AmazonCognitoIdentityConfig : JsonServiceConfig
    {
    }

    public class AmazonCognitoIdentityClient(AWSCredentials credentials, AmazonCognitoIdentityConfig config)
        : JsonServiceClient(config, "cognito-identity", "AWSCognitoIdentityService")
    {
    }

    // Without role ARNs the identity pool hands out the keys, and STS is not called.
    public class CognitoAWSCredentials(string? accountId, string identityPoolId, string? unAuthRoleArn, string? authRoleArn, AmazonCognitoIdentityClient identityClient, IAmazonSecurityTokenService stsClient) : AWSCredentials
    {
        private readonly Dictionary<string, string> _logins = new();

        public void AddLogin(string providerName, string token)
        {
            _logins[providerName] = token;
        }

        public override ImmutableCredentials GetCredentials()
        {
            var identity = identityClient.CallAsync<GetIdResponse>("GetId", new GetIdRequest(identityPoolId, _logins)).Result;
            var credentials = identityClient.CallAsync<GetCredentialsForIdentityResponse>("GetCredentialsForIdentity", new GetCredentialsForIdentityRequest(identity.IdentityId, _logins)).Result.Credentials;
            return new ImmutableCredentials(credentials.AccessKeyId, credentials.SecretKey, credentials.SessionToken);
        }
    }
}

namespace Amazon.CognitoIdentity.Model
{
    public record GetIdRequest(string IdentityPoolId, Dictionary<string, string> Logins);

    public record GetIdResponse(string IdentityId);

    public record GetCredentialsForIdentityRequest(string IdentityId, Dictionary<string, string> Logins);

    public record GetCredentialsForIdentityResponse(Credentials Credentials);

    public record Credentials(string AccessKeyId, string SecretKey, string SessionToken);
}
