/*
 * Issues and checks RS512-signed JWTs that carry an employee ID as the subject. Both constructors
 * end in ValidateToken: the WcfEmployeeToken constructor signs a new token with the private key,
 * then at once verifies it with the public key. Validation fills IsValid and the claim properties,
 * and WcfToken rebuilds an epoch-based WcfEmployeeToken from those checked claims.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
	public class JwtManager : ServiceKeyManager
	{
		private WcfEmployeeToken mWcfToken;

		public JwtManager(WcfEmployeeToken token) : this(GenerateToken(token.EmployeeId, token.ExpiresDateTime, token.IssuedAtDateTime, token.NotBeforeDateTime)) { }

		public JwtManager(string token)
		{
			Token = token;
			ValidateToken();
		}

		public bool IsValid { get; private set; }
		public string Subject { get; private set; }
		/// <summary>
		/// Parses the subject claim, e.g. "42" gives 42, while a missing or non-numeric subject
		/// gives null.
		/// </summary>
		public int? EmployeeId => int.TryParse(Subject, out var empInt32) ? (int?)empInt32 : null;
		public DateTime? Expires { get; private set; }
		public DateTime? IssuedAt { get; private set; }
		public DateTime? NotBefore { get; private set; }
		public string Token { get; }
		public WcfEmployeeToken WcfToken
		{
			get
			{
				// Built only from a valid token and cached after the first read; for an invalid
				// token this returns null.
				if (mWcfToken == null && IsValid)
				{
					mWcfToken = new WcfEmployeeToken(
						EmployeeId.Value,
						IssuedAt.Value.ToEpoch(),
						NotBefore.Value.ToEpoch(),
						Expires.Value.ToEpoch()
					);
				}

				return mWcfToken;
			}
		}

		private static readonly string mIssuer = "TCS";
		private static readonly string mAudience = "TCS-API";

		private static string GenerateToken(int employeeId, DateTime expires, DateTime issuedAt, DateTime? notBefore)
		{
			using (RSA privateKey = RsaPrivate())
			{
				// A null notBefore falls back to issuedAt, so the token is usable from its issue
				// time.
				var tokenDescriptor = new SecurityTokenDescriptor
				{
					Issuer = mIssuer,
					Audience = mAudience,
					IssuedAt = issuedAt,
					Expires = expires,
					NotBefore = notBefore ?? issuedAt,
					Subject = new ClaimsIdentity(new List<Claim>()
					{
						new Claim("sub", employeeId.ToString())
					}),
					SigningCredentials = new SigningCredentials(
						GetRsaSecurityKey(privateKey),
						SecurityAlgorithms.RsaSha512
					),
				};

				// Returns the compact signed token string, which the string constructor then
				// validates.
				return new JsonWebTokenHandler().CreateToken(tokenDescriptor);
			}
		}

		private void ValidateToken()
		{
			TokenValidationResult result;

			using (RSA publicKey = KeyManager.RsaPublic())
			{
				// The issuer and audience must equal the constants used when signing, and the
				// signature must verify against the public key.
				result = new JsonWebTokenHandler().ValidateToken(Token, new TokenValidationParameters {
					ValidIssuer = mIssuer,
					ValidAudience = mAudience,
					IssuerSigningKey = GetRsaSecurityKey(publicKey),
				});
			}

			// On a failed check every claim property is set to null, so callers must test IsValid
			// before reading them.
			var securityToken = result.IsValid ? (JsonWebToken) result.SecurityToken : null;

			IsValid = result.IsValid;
			Subject = securityToken?.Subject;
			Expires = securityToken?.ValidTo;
			IssuedAt = securityToken?.IssuedAt;
			NotBefore = securityToken?.ValidFrom;
		}

		private static RsaSecurityKey GetRsaSecurityKey(RSA rsa)
		{
			/*
			 * Note:
			 * 'CryptoProviderFactory' cache is turned off because otherwise
			 * 'CreateSignatureProvider' will re-use 'SignatureProvider' objects.
			 * However, 'RsaSecurityKey' calls 'Clear' on the RSA object, so
			 * the next time Sign or Verify is called a 'System.ObjectDisposedException'
			 * will occur if the `using` block does not remain open.
			 */
			var sKey = new RsaSecurityKey(rsa) {
				CryptoProviderFactory = new CryptoProviderFactory() { CacheSignatureProviders = false }
			};

			return sKey;
		}
	}
}
