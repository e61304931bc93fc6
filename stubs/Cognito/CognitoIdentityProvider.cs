/*
 * The client drops its credentials argument, unlike the SDK client, which signs calls with them.
 */
using Amazon.Runtime;

// Stand-in for AWSSDK.CognitoIdentityProvider.
namespace Amazon.CognitoIdentityProvider
{
    public class AmazonCognitoIdentityProviderConfig : JsonServiceConfig
    {
    }

    public class AmazonCognitoIdentityProviderClient(AWSCredentials credentials, AmazonCognitoIdentityProviderConfig config)
        : JsonServiceClient(config, "cognito-idp", "AWSCognitoIdentityProviderService")
    {
    }
}

namespace Amazon.CognitoIdentityProvider.Model
{
    public record InitiateAuthRequest(string AuthFlow, string ClientId, Dictionary<string, string> AuthParameters, Dictionary<string, string> ClientMetadata);

    public record RespondToAuthChallengeRequest(string ChallengeName, string ClientId, string Session, Dictionary<string, string> ChallengeResponses);

    // The answer to InitiateAuth and RespondToAuthChallenge alike.
    public record InitiateAuthResponse(string Session, Dictionary<string, string> ChallengeParameters, AuthenticationResultType? AuthenticationResult);

    public record AuthenticationResultType(string IdToken);
}
