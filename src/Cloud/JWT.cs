/*
 * Wraps a raw bearer token: the constructor parses it without checking it and copies its claims
 * into a string dictionary, from which the customer, user and reroute properties read. VerifyToken
 * is a separate step that checks signature and lifetime. It turns the configured PEM public key
 * into an RSA key by stripping the PEM header and footer, base64-decoding the rest and walking its
 * DER bytes by hand. Reading claims never verifies the token.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;




using Microsoft.IdentityModel.Tokens;
using PrintServer.Services;

namespace PrintServer.Cloud
{
    public class JWT
    {
        /// <summary>
        /// Set by the constructor and read by VerifyToken for the public key.
        /// </summary>
        private IConfigService? Config;


        public JwtSecurityToken JwtToken { get; }


        public string Token { get; }


        /// <summary>
        /// int.Parse throws when the "c" claim is missing, because the out value is then null, or
        /// when it isn't an integer.
        /// </summary>
        public int CustomerId
        {
            get
            {
                string customerId = string.Empty;
                Claims.TryGetValue("c", out customerId);
                return int.Parse(customerId);
            }
        }


        /// <summary>
        /// Parsed like CustomerId, from the subject claim.
        /// </summary>
        public int UserId
        {
            get
            {
                string userId = string.Empty;
                Claims.TryGetValue("sub", out userId);
                return int.Parse(userId);
            }
        }

        /// <summary>
        /// A missing claim leaves the string null and an unparsable value fails TryParse; both give
        /// false, so only "true" in any letter case enables rerouting.
        /// </summary>
        public bool ReroutePrintJobs
        {
            get
            {
                string reroutePrintJobs = string.Empty;
                Claims.TryGetValue("reroute_print_jobs", out reroutePrintJobs);
                bool enabled = false;
                bool.TryParse(reroutePrintJobs, out enabled);
                return enabled;
            }
        }


        /// <summary>
        /// Maps each claim type to its value, one entry per type.
        /// </summary>
        public Dictionary<string, string> Claims { get; set; }


        public JWT(IConfigService config, string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                throw new ArgumentNullException("token is empty");
            }

            Config = config;

            Token = token;
            // Parses the compact token and throws on malformed input; no signature or expiry check
            // happens here.
            JwtToken = new JwtSecurityToken(token);

            Claims = new Dictionary<string, string>();
            foreach (var claim in JwtToken.Claims)
            {
                // Dictionary.Add throws ArgumentException when a claim type repeats, such as an
                // audience array giving several aud claims, so such a token fails construction.
                Claims.Add(claim.Type, claim.Value);
            }
        }




        /// <summary>
        /// Returns true or throws from ValidateToken; it never returns false. An expiration claim
        /// is required even when verifyExpired is false, because RequireExpirationTime is fixed to
        /// true.
        /// </summary>
        public bool VerifyToken(bool verifySignature = true, bool verifyExpired = true)
        {
            byte[] keyContent = DecodeOpenSSLPublicKey(Config!.Config.PublicKey);
            RSACryptoServiceProvider key = keyContent != null ? DecodeX509PublicKey(keyContent) : null!;

            TokenValidationParameters parameters = new TokenValidationParameters()
            {
                RequireExpirationTime = true,
                RequireSignedTokens = verifySignature,
                ValidateAudience = false,
                ValidateIssuer = false,
                ValidateLifetime = verifyExpired,
                IssuerSigningKey = new RsaSecurityKey(key)

            };

            var handler = new JwtSecurityTokenHandler();
            handler.ValidateToken(Token, parameters, out _);

            return true;
        }



        /// <summary>
        /// Conversion from PEM/Open SSL public key to .Net RSACryptoServiceProvider
        /// https://stackoverflow.com/questions/27418541/how-can-you-extract-the-public-key-in-pem-format-and-use-it-with-net-to-verify
        /// </summary>
        /// <param name="instr">OpenSLL PEM key to convert</param>
        private static byte[] DecodeOpenSSLPublicKey(string instr)
        {
            // Only empty input throws. Text without the header or footer, or a body that isn't
            // base64, returns null. Line breaks inside the body are accepted because
            // Convert.FromBase64String skips whitespace.
            if (string.IsNullOrEmpty(instr))
                throw new Exception("Public key is empty");

            const string pempubheader = "-----BEGIN PUBLIC KEY-----";
            const string pempubfooter = "-----END PUBLIC KEY-----";
            var pemstr = instr.Trim();
            if (!pemstr.StartsWith(pempubheader) || !pemstr.EndsWith(pempubfooter))
                return null!;

            StringBuilder strauth = new StringBuilder(pemstr);
            strauth.Replace(pempubheader, "");
            strauth.Replace(pempubfooter, "");

            byte[] base64DecodedData;
            var pubstr = strauth.ToString().Trim();
            try
            {
                base64DecodedData = Convert.FromBase64String(pubstr);
            }
            catch (System.FormatException)
            {
                return null!;
            }

            return base64DecodedData;
        }


        /// <summary>
        /// Walks the key bytes by fixed patterns. Any header that matches none of the expected
        /// two-byte forms returns null, and a read past the end throws inside the try, which also
        /// yields null. Only the modulus and exponent are kept.
        /// </summary>
        private static RSACryptoServiceProvider DecodeX509PublicKey(byte[] x509key)
        {
            // encoded OID sequence for PKCS #1 rsaEncryption szOID_RSA_RSA = "1.2.840.113549.1.1.1" 
            byte[] SeqOID = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };

            using (MemoryStream mem = new MemoryStream(x509key))
            using (BinaryReader binr = new BinaryReader(mem))  //wrap Memory Stream with BinaryReader for easy reading
            {
                try
                {
                    // ReadUInt16 reads little-endian, so each two-byte constant matches the input
                    // bytes in reverse order.
                    ushort twobytes = binr.ReadUInt16();
                    switch (twobytes)
                    {
                        case 0x8130:
                            binr.ReadByte();    //advance 1 byte
                            break;
                        case 0x8230:
                            binr.ReadInt16();   //advance 2 bytes
                            break;
                        default:
                            return null!;
                    }

                    // Verify OIDs
                    if (!CompareBytearrays(binr.ReadBytes(15), SeqOID))
                        return null!;

                    //Verify and skip public key bit string header
                    twobytes = binr.ReadUInt16();
                    if (twobytes == 0x8103)
                    {
                        binr.ReadByte();    //advance 1 byte
                    }
                    else if (twobytes == 0x8203)
                    {
                        binr.ReadInt16();   //advance 2 bytes
                    }
                    else
                        return null!;

                    if (binr.ReadByte() != 0x00)  	//expect null byte next
                        return null!;

                    //Expect an Asn1 sequence, but don't do anything with this read
                    twobytes = binr.ReadUInt16();
                    if (twobytes == 0x8130)
                    {
                        binr.ReadByte();    //advance 1 byte
                    }
                    else if (twobytes == 0x8230)
                    {
                        binr.ReadInt16();   //advance 2 bytes
                    }
                    else
                    {
                        return null!;
                    }

                    twobytes = binr.ReadUInt16();
                    byte lowbyte = 0x00;
                    byte highbyte = 0x00;

                    if (twobytes == 0x8102)        	// expect integer
                    {
                        lowbyte = binr.ReadByte(); 	// read next bytes which is bytes in modulus
                    }
                    else if (twobytes == 0x8202)
                    {
                        highbyte = binr.ReadByte();	//advance 2 bytes
                        lowbyte = binr.ReadByte();
                    }
                    else
                    {
                        return null!;
                    }

                    // Only the two-byte length form sets highbyte. For length bytes 0x01 0x01,
                    // modint is {0x01, 0x01, 0, 0} and modsize is 257.
                    byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };   //reverse byte order since asn.1 key uses big endian order
                    int modsize = BitConverter.ToInt32(modint, 0);
                    byte firstbyte = binr.ReadByte();

                    // Peeks at the first modulus byte: after the step back it is read again as
                    // part of the modulus, unless it is the leading zero skipped below.
                    binr.BaseStream.Seek(-1, SeekOrigin.Current);

                    // In the example above, a leading zero brings modsize from 257 to 256 bytes.
                    if (firstbyte == 0x00)
                    {   //if first byte (highest order) of modulus is zero, don't include it
                        binr.ReadByte();    //skip this null byte
                        modsize -= 1;   //reduce modulus buffer size by 1
                    }

                    byte[] modulus = binr.ReadBytes(modsize);   //read the modulus bytes

                    if (binr.ReadByte() != 0x02)            //expect an Integer for the exponent data
                        return null!;
                    // The exponent length is a single byte.
                    int exponentSize = binr.ReadByte();     //should only need one byte for actual exponent data (for all useful values)
                    byte[] exponent = binr.ReadBytes(exponentSize);

                    // Create RSA Crypto Provider params
                    RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                    RSAParameters RSAKeyInfo = new RSAParameters
                    {
                        Modulus = modulus,
                        Exponent = exponent
                    };

                    // back out this key payload
                    RSA.ImportParameters(RSAKeyInfo);
                    return RSA;

                }
                catch (Exception)
                {
                    return null!;
                }
            }
        }


        /// <summary>
        /// True only when the lengths match and every byte matches at the same position.
        /// </summary>
        private static bool CompareBytearrays(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }

            int i = 0;
            foreach (byte c in a)
            {
                if (c != b[i])
                {
                    return false;
                }
                i++;
            }
            return true;
        }

    }
}
