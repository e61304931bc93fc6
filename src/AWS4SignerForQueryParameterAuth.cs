/*
 * Builds a presigned Signature Version 4 query string. The caller's parameters and four X-Amz auth
 * parameters are escaped, sorted and put into a canonical request whose only signed header is
 * host. The hex HMAC of the string to sign is then appended as X-Amz-Signature.
 */
using Serilog.Core;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace awsiotmqttoverwebsocketswinapp.Signers
{
    // AWS Signature Version 4, query-string form.
    public class AWS4SignerForQueryParameterAuth
    {
        public Uri EndpointUri { get; set; } = null!;
        public string HttpMethod { get; set; } = string.Empty;
        public string Service { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public Logger? Logger { get; set; }

        // Returns the signed query string without the '?'.
        public string ComputeSignature(IDictionary<string, string> queryParameters, string body, string bodyHash, string awsAccessKey, string awsSecretKey)
        {
            // The timestamp is read on each call, so two calls a second apart sign differently.
            // Its first eight characters are the scope date.
            var amzDate = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            var scope = $"{amzDate[..8]}/{Region}/{Service}/aws4_request";
            // The copy leaves the caller's dictionary untouched, and the indexer overwrites any
            // caller entry that has one of these four keys.
            var parameters = new Dictionary<string, string>(queryParameters)
            {
                ["X-Amz-Algorithm"] = "AWS4-HMAC-SHA256",
                ["X-Amz-Credential"] = $"{awsAccessKey}/{scope}",
                ["X-Amz-Date"] = amzDate,
                ["X-Amz-SignedHeaders"] = "host",
            };
            // Keys are escaped before the ordinal sort, as the canonical query needs. Dictionary
            // keys are unique, so values never decide the order.
            var query = string.Join("&", parameters
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))
                .OrderBy(p => p[..p.IndexOf('=')], StringComparer.Ordinal));
            var canonicalRequest = $"{HttpMethod}\n{EndpointUri.AbsolutePath}\n{query}\nhost:{EndpointUri.Authority}\n\nhost\n{bodyHash}";
            Logger?.Debug("Canonical request: {CanonicalRequest}", canonicalRequest);

            // The signing key is chained through four HMAC rounds over the scope parts in order:
            // date, region, service, then aws4_request.
            var key = Encoding.UTF8.GetBytes("AWS4" + awsSecretKey);
            foreach (var part in scope.Split('/'))
            {
                key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
            }
            var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{scope}\n{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";
            return $"{query}&X-Amz-Signature={Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(stringToSign)))}";
        }
    }
}
