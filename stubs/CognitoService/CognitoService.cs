/*
 * Answers four actions from memory, each picked by the X-Amz-Target suffix. InitiateAuth opens a
 * session for USERNAME, and RespondToAuthChallenge trades that session for a random IdToken. That
 * IdToken in Logins unlocks GetId and GetCredentialsForIdentity, and anything else gets a 400.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

// Stand-in for the AWS Cognito service (user pool, identity pool), served directly or as an HTTP proxy.
namespace CognitoService
{
    public record Credentials(string AccessKeyId, string SecretKey, string SessionToken);

    public class CognitoService(string? challengeName = null)
    {
        private readonly ConcurrentDictionary<string, string> _sessionUsers = new();
        private readonly ConcurrentDictionary<string, string> _idTokenUsers = new();
        private WebApplication? _app;

        // The keys that GetCredentialsForIdentity handed out last.
        public Credentials? IssuedCredentials { get; private set; }

        // Arguments: the loopback URL, and optionally the challenge name.
        public static async Task Main(string[] args)
        {
            var service = new CognitoService(args.ElementAtOrDefault(1));
            Console.WriteLine($"Listening on {await service.StartAsync(args[0])}");
            await service._app!.WaitForShutdownAsync();
        }

        // Returns the URL served on; port 0 takes a free port.
        public async Task<string> StartAsync(string url)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            _app = builder.Build();
            _app.Urls.Add(url);
            _app.Run(ServeAsync);
            await _app.StartAsync();
            return _app.Urls.First();
        }

        public Task StopAsync()
        {
            return _app!.StopAsync();
        }

        private async Task ServeAsync(HttpContext context)
        {
            var action = context.Request.Headers["X-Amz-Target"].ToString().Split('.').Last();
            var request = (await JsonNode.ParseAsync(context.Request.Body))!;
            var loginUser = request["Logins"]?.AsObject().Select(l => _idTokenUsers.GetValueOrDefault((string)l.Value!)).FirstOrDefault();
            var user = (string?)(request["AuthParameters"] ?? request["ChallengeResponses"])?["USERNAME"] ?? loginUser;
            // In Cognito, a Lambda trigger judges the answer and one login keeps one identity.
            // Here any non-empty ANSWER passes, and each GetId makes a new identity ID.
            object? answer = action switch
            {
                "InitiateAuth" when user != null => new
                {
                    ChallengeName = "CUSTOM_CHALLENGE",
                    Session = Remember(_sessionUsers, user),
                    ChallengeParameters = new { ChallengeName = challengeName ?? "CUSTOM_CHALLENGE_V1.0", Message = NewValue(16) },
                },
                "RespondToAuthChallenge" when _sessionUsers.GetValueOrDefault((string?)request["Session"] ?? string.Empty) is { } started
                    && started == user && !string.IsNullOrEmpty((string?)request["ChallengeResponses"]!["ANSWER"]) => new
                {
                    AuthenticationResult = new { IdToken = Remember(_idTokenUsers, user) },
                },
                "GetId" when loginUser != null => new { IdentityId = $"{((string)request["IdentityPoolId"]!).Split(':')[0]}:{Guid.NewGuid()}" },
                "GetCredentialsForIdentity" when loginUser != null => new
                {
                    IdentityId = (string?)request["IdentityId"],
                    Credentials = IssuedCredentials = new Credentials("ASIA" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)), NewValue(30), NewValue(128)),
                },
                _ => null,
            };
            Console.WriteLine($"{action} {user}{(context.Features.Get<IHttpRequestFeature>()!.RawTarget.StartsWith("http") ? " via proxy" : string.Empty)}");
            if (answer == null)
            {
                context.Response.StatusCode = 400;
                answer = new { __type = "NotAuthorizedException", message = $"{action} refused" };
            }
            await context.Response.WriteAsync(JsonSerializer.Serialize(answer));
        }

        private static string Remember(ConcurrentDictionary<string, string> users, string user)
        {
            var value = NewValue(32);
            users[value] = user;
            return value;
        }

        // Base64 holds '/', '+' and '=', as real tokens do.
        private static string NewValue(int bytes)
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes));
        }
    }
}
