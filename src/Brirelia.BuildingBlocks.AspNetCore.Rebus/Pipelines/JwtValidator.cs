/*
 * Validates a JWT access token against the issuer and signing keys taken from the OpenID Connect
 * metadata that the configuration manager supplies, and returns the token's ClaimsPrincipal.
 */
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace Brirelia.BuildingBlocks.AspNetCore.Rebus.Pipelines
{
    public class JwtValidator
    {
        private readonly Microsoft.IdentityModel.Protocols.IConfigurationManager<OpenIdConnectConfiguration> _configurationManager;

        public JwtValidator(Microsoft.IdentityModel.Protocols.IConfigurationManager<OpenIdConnectConfiguration> configurationManager)
        {
            _configurationManager = configurationManager;
        }

        public async Task<ClaimsPrincipal> Validate(string accessToken)
        {

            // Metadata is requested on every call; any caching or refresh is left to the
            // configuration manager.
            OpenIdConnectConfiguration openIdConfig = await _configurationManager.GetConfigurationAsync(CancellationToken.None);

            // Expiry and issuer are checked, and the signature must match one of the published
            // keys. Audience is not checked, so a token this issuer made for any audience passes.
            var validationParameters = new TokenValidationParameters
            {
                ValidateLifetime = true,
                ValidateIssuer = true,
                ValidIssuer = openIdConfig.Issuer,
                ValidateAudience = false,
                IssuerSigningKeys = openIdConfig.SigningKeys
            };

            var handler = new JwtSecurityTokenHandler();

            // ValidateToken throws if the token fails any check, so callers get either a principal
            // or an exception.
            return handler.ValidateToken(accessToken, validationParameters, out _);
        }
    }
}
