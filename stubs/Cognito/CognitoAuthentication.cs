/*
 * Runs the custom-auth flow by posting InitiateAuth and RespondToAuthChallenge through the
 * provider client, and keeps the IdToken once an answer carries one. The pool ID is never used.
 */
using Amazon.CognitoIdentityProvider;
using Amazon.CognitoIdentityProvider.Model;

// Stand-in for Amazon.Extensions.CognitoAuthentication.
namespace Amazon.Extensions.CognitoAuthentication
{
    public class CognitoUserPool(string poolId, string clientId, AmazonCognitoIdentityProviderClient provider)
    {
        public CognitoUser GetUser()
        {
            return new CognitoUser(clientId, provider);
        }
    }

    public class CognitoUser(string clientId, AmazonCognitoIdentityProviderClient provider)
    {
        // Set once an answer brings an AuthenticationResult.
        public CognitoUserSession? SessionTokens { get; private set; }

        public Task<AuthFlowResponse> StartWithCustomAuthAsync(InitiateCustomAuthRequest request)
        {
            return CallAsync("InitiateAuth", new InitiateAuthRequest("CUSTOM_AUTH", clientId, request.AuthParameters, request.ClientMetadata));
        }

        public Task<AuthFlowResponse> RespondToCustomAuthAsync(RespondToCustomChallengeRequest request)
        {
            return CallAsync("RespondToAuthChallenge", new RespondToAuthChallengeRequest("CUSTOM_CHALLENGE", clientId, request.SessionID, request.ChallengeParameters));
        }

        private async Task<AuthFlowResponse> CallAsync(string action, object request)
        {
            var response = await provider.CallAsync<InitiateAuthResponse>(action, request);
            if (response.AuthenticationResult != null)
            {
                SessionTokens = new CognitoUserSession(response.AuthenticationResult.IdToken);
            }
            return new AuthFlowResponse(response.Session, response.ChallengeParameters);
        }
    }

    public record CognitoUserSession(string IdToken);

    public record AuthFlowResponse(string SessionID, Dictionary<string, string> ChallengeParameters);

    public class InitiateCustomAuthRequest
    {
        public Dictionary<string, string> AuthParameters { get; set; } = new();
        public Dictionary<string, string> ClientMetadata { get; set; } = new();
    }

    public class RespondToCustomChallengeRequest
    {
        public Dictionary<string, string> ChallengeParameters { get; set; } = new();
        public string SessionID { get; set; } = string.Empty;
    }
}
