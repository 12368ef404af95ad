/*
 * Builds LiveKit access tokens as HS256-signed JWTs. GenerateToken assembles the header and a
 * claim set holding the API key as issuer, the identity, the name, the attributes, timestamps and
 * a video grant for one room. CreateJWT serializes both with Json.NET, base64url-encodes them and
 * appends an HMAC-SHA256 signature over "header.payload" keyed with the secret given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Telbenix.Client
{
    public class LiveKitTokenGenerator
    {
        private readonly string _apiKey;
        private readonly string _apiSecret;

        public LiveKitTokenGenerator(string apiKey, string apiSecret)
        {
            _apiKey = apiKey;
            _apiSecret = apiSecret;
        }

        public string GenerateToken(
            string roomName,
            string identity,
            string name,
            Dictionary<string, string> attributes,
            bool canPublish = true,
            bool canSubscribe = true,
            bool canPublishData = true,
            TimeSpan? expiration = null)
        {
            var header = new Dictionary<string, object>
            {
                { "alg", "HS256" },
                { "typ", "JWT" }
            };

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Expiry defaults to 12 hours and reads the clock again. With a 24-hour expiration and
            // iat 1000, exp is 87400, or a second later if the clock ticks between the two reads.
            var expiredAt = expiration.HasValue
                ? DateTimeOffset.UtcNow.Add(expiration.Value).ToUnixTimeSeconds()
                : DateTimeOffset.UtcNow.Add(TimeSpan.FromHours(12)).ToUnixTimeSeconds();

            // iat and nbf are both the current time, so the token is usable at once; a null
            // attributes dictionary serializes as JSON null.
            var payload = new Dictionary<string, object>
            {
                { "iss", _apiKey },
                { "sub", identity },
                { "name", name },
                { "attributes", attributes },
                { "iat", now },
                { "nbf", now },
                { "video", new Dictionary<string, object>
                    {
                        { "room", roomName },
                        { "roomJoin", true },
                        { "canPublish", canPublish },
                        { "canSubscribe", canSubscribe },
                        { "canPublishData", canPublishData }
                    }
                }
            };

            payload.Add("exp", expiredAt);

            return CreateJWT(header, payload, _apiSecret);
        }

        private string CreateJWT(Dictionary<string, object> header, Dictionary<string, object> payload, string secret)
        {
            var headerJson = JsonConvert.SerializeObject(header);
            var payloadJson = JsonConvert.SerializeObject(payload);

            var encodedHeader = Base64UrlEncode(Encoding.UTF8.GetBytes(headerJson));
            var encodedPayload = Base64UrlEncode(Encoding.UTF8.GetBytes(payloadJson));

            // The signature covers the encoded header and payload joined by a dot, which is the
            // exact text the verifier signs again.
            var signature = CreateSignature(encodedHeader + "." + encodedPayload, secret);
            return encodedHeader + "." + encodedPayload + "." + signature;
        }

        private string CreateSignature(string data, string secret)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                var hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                return Base64UrlEncode(hashBytes);
            }
        }

        /// <summary>
        /// Produces base64url without padding: the byte 0xFB encodes to "+w==" and becomes "-w".
        /// </summary>
        private string Base64UrlEncode(byte[] input)
        {
            return Convert.ToBase64String(input)
                .Replace('+', '-')
                .Replace('/', '_')
                .TrimEnd('=');
        }
    }
}
