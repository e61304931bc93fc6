/*
 * Logs in with settings from the command line, directly or through an authenticating proxy when
 * all eight arguments are given, then prints the URL from SignRequestUrl_withToken or "Login
 * failed". The exit code is 0 only after a successful login.
 */
using CredentialsAws;
using IoT;
using Serilog;

// The library's start. Its dongle callback is the licence-service stand-in: it always refuses.
namespace Example
{
    public static class Program
    {
        // Arguments: [iotEndpoint userPoolId appClientId identityPoolId [proxyHost proxyPort user password]]
        public static int Main(string[] args)
        {
            // Missing arguments fall back to fixed defaults, so the program also runs with no
            // arguments.
            var config = new AmazonConfig
            {
                AmazonIotEndpoint = args.ElementAtOrDefault(0) ?? "a.iot",
                AmazonUserPoolID = args.ElementAtOrDefault(1) ?? "eu-central-1_pool",
                AmazonApplicationID = args.ElementAtOrDefault(2) ?? "client",
                AmazonIdentityPoolId = args.ElementAtOrDefault(3) ?? "eu-central-1:pool",
            };
            var connection = new AwsMqttConnection("eu-central-1", "SN-1", challenge => throw new InvalidOperationException("No licence dongle"), new LoggerConfiguration().WriteTo.Console().CreateLogger());
            // With fewer than eight arguments, any proxy settings given are ignored. int.Parse
            // throws on a non-numeric port.
            var loggedIn = args.Length > 7
                ? connection.AuthenticateWithProxy(config, args[4], int.Parse(args[5]), args[6], args[7])
                : connection.Authenticate(config);
            Console.WriteLine(loggedIn ? connection.SignRequestUrl_withToken() : "Login failed");
            return loggedIn ? 0 : 1;
        }
    }
}
