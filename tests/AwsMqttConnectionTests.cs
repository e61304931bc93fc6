/*
 * Logs in through AwsMqttConnection against a local CognitoService on a free loopback port, which
 * the Cognito clients reach through AWS_ENDPOINT_URL. The signing test rebuilds the canonical
 * request from the returned URL and checks its signature with the SDK's AWS4Signer, using the keys
 * the service issued. The failure test expects false for a throwing dongle, an empty answer, a
 * service stopped mid-login and a changed challenge name.
 */
using Amazon.Runtime.Internal.Auth;
using CredentialsAws;
using IoT;
using Serilog;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    // Each test logs in against its own Cognito service stand-in.
    public class AwsMqttConnectionTests
    {
        private readonly CognitoService.CognitoService _service = new();
        private readonly Uri _serviceUrl;
        private readonly AmazonConfig _config = new() { AmazonIotEndpoint = "abc.iot", AmazonUserPoolID = "eu-central-1_pool", AmazonIdentityPoolId = "eu-central-1:pool" };

        public AwsMqttConnectionTests()
        {
            _serviceUrl = new Uri(Start(_service));
        }

        private static string Start(CognitoService.CognitoService service)
        {
            var url = service.StartAsync("http://127.0.0.1:0").Result;
            // The variable is process-wide, so clients created afterwards reach whichever service
            // was started last.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", url);
            return url;
        }

        // The dongle answers only a challenge that comes with the "_PLACEHOLDER_SECRET" suffix.
        private static AwsMqttConnection Connection(AwsMqttConnection.CallbackHandler? callback = null)
        {
            return new AwsMqttConnection("eu-central-1", "SN-1", callback ?? (c => c.EndsWith("_PLACEHOLDER_SECRET") ? "answer" : string.Empty), new LoggerConfiguration().CreateLogger());
        }

        [Fact]
        public void Authenticate_gets_the_keys_that_SignRequestUrl_withToken_signs_with()
        {
            var connection = Connection();
            Assert.True(connection.Authenticate(_config));
            var url = new Uri(connection.SignRequestUrl_withToken());

            var keys = _service.IssuedCredentials!;
            Assert.Equal($"wss://{_config.AmazonIotEndpoint}/mqtt", url.GetLeftPart(UriPartial.Path));
            Assert.Contains($"X-Amz-Credential={keys.AccessKeyId}%2F", url.Query);
            Assert.EndsWith("&X-Amz-Security-Token=" + Uri.EscapeDataString(keys.SessionToken), url.Query);
            var signedQuery = url.Query[1..url.Query.IndexOf("&X-Amz-Signature=")];
            // The trailing hash is the SHA-256 of an empty body. Only the query before
            // X-Amz-Signature was signed, and the security token comes after it.
            var canonicalRequest = $"GET\n/mqtt\n{signedQuery}\nhost:{url.Host}\n\nhost\ne3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";
            // The 16 characters after X-Amz-Date= are the timestamp. Reading them as UTC keeps the
            // signer's scope date equal to the one that was signed.
            var signedAt = DateTime.ParseExact(signedQuery.Split("X-Amz-Date=")[1][..16], "yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            var expected = AWS4Signer.ComputeSignature(keys.AccessKeyId, keys.SecretKey, "eu-central-1", signedAt, "iotdevicegateway", "host", canonicalRequest);
            Assert.Contains($"&X-Amz-Signature={expected.Signature}&", url.Query);
        }

        [Fact]
        public void AuthenticateWithProxy_sends_every_call_through_the_proxy()
        {
            // Binding port 0 and then stopping finds a loopback port with nothing listening.
            // Direct calls therefore fail, and only the proxy, which is the service itself, can
            // answer.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", $"http://{closed.LocalEndpoint}/");
            closed.Stop();

            Assert.True(Connection().AuthenticateWithProxy(_config, _serviceUrl.Host, _serviceUrl.Port, "user", "password"));
        }

        [Fact]
        public void Authenticate_is_false_when_the_dongle_or_the_challenge_fails()
        {
            Assert.False(Connection(c => throw new InvalidOperationException("no dongle")).Authenticate(_config));
            Assert.False(Connection(c => string.Empty).Authenticate(_config));
            // The service stops while the dongle is being asked, so every call after that point
            // fails.
            Assert.False(Connection(c => { _service.StopAsync().Wait(); return "answer"; }).Authenticate(_config));
            // A new service, which AWS_ENDPOINT_URL now points to, names its challenge
            // CUSTOM_CHALLENGE_V2.0 instead of the default V1.0.
            Start(new CognitoService.CognitoService("CUSTOM_CHALLENGE_V2.0"));
            Assert.False(Connection().Authenticate(_config));
        }
    }
}
