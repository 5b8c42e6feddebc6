// Stand-in for the cloud services client library (Obrotro.CloudServices), which is not rebuilt:
// CC auth service keys. A service key is "<header>.<claims>.<signature>" (Base64url), the claims
// naming the service, its instance, the request's method and URI and the time; the signature is
// made by the handle's signer over "<header>.<claims>".
using System;
using System.Text;
using System.Text.Json;
using Obrotro.CloudServices.Security.CCAuth.Cryptography;
using Obrotro.CloudServices.Security.CCAuth.Net;

namespace Obrotro.CloudServices.Security.CCAuth
{
    public class CCAuthException : Exception
    {
        public CCAuthException(string message) : base(message)
        {
        }

        public CCAuthException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class CCAuthOptions
    {
        public SigningAlgorithm SigningAlgorithm { get; set; }

        public string ServiceName { get; set; }

        public string ServiceInstanceId { get; set; }
    }

    public class CCAuthHandleOptions
    {
        public CCAuthOptions ConfigurationOptions { get; set; }

        public RSASigner Signer { get; set; }
    }

    public sealed class CCAuthHandle : IDisposable
    {
        private readonly CCAuthHandleOptions m_Options;

        public CCAuthHandle(CCAuthHandleOptions options)
        {
            if (options == null || options.ConfigurationOptions == null || options.Signer == null)
            {
                throw new CCAuthException("CC auth options need configuration options and a signer.");
            }
            if (string.IsNullOrEmpty(options.ConfigurationOptions.ServiceName) || string.IsNullOrEmpty(options.ConfigurationOptions.ServiceInstanceId))
            {
                throw new CCAuthException("CC auth options need a service name and a service instance id.");
            }
            m_Options = options;
        }

        /// <summary>Signs a service key over the request's method and URI.</summary>
        public string CreateServiceKey(RequestMessage request)
        {
            if (request == null || string.IsNullOrEmpty(request.Uri))
            {
                throw new CCAuthException("The request to sign has no URI.");
            }
            CCAuthOptions config = m_Options.ConfigurationOptions;
            string header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = config.SigningAlgorithm.ToString(), typ = "CCAuth" }));
            string claims = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
            {
                svc = config.ServiceName,
                sid = config.ServiceInstanceId,
                mth = request.Method.ToString().ToUpperInvariant(),
                uri = request.Uri,
                iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                jti = Guid.NewGuid().ToString("N")
            }));
            string signed = header + "." + claims;
            return signed + "." + Base64Url(m_Options.Signer.Sign(Encoding.ASCII.GetBytes(signed)));
        }

        /// <summary>The Authorization header value for a service key and an optional user token.</summary>
        public static string CreateAuthorizationHeader(string userToken, string serviceKey)
        {
            if (string.IsNullOrEmpty(serviceKey))
            {
                throw new CCAuthException("The service key is missing.");
            }
            return string.IsNullOrEmpty(userToken)
                ? "CCAuth ServiceKey=" + serviceKey
                : "CCAuth UserToken=" + userToken + ", ServiceKey=" + serviceKey;
        }

        public void Dispose()
        {
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
