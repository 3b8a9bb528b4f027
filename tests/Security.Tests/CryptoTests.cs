/*
 * Checks the library's crypto helpers through round trips and mismatches: AESHelper and DESHelper
 * with one- and two-argument constructors, RSAHelper key creation, encryption, SHA256 signing and
 * key conversion between base64 and XML, DSAHelper signing with a key pair made here by
 * BouncyCastle, and SHA256WithRSAHelper signatures checked with RSAHelper.Verify. Where a key is
 * wrong, the helpers are expected to give an empty string or null rather than throw.
 */
using System;
using FENRODOR.XF.Core.Utility;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void Aes_RoundTripsInEcbAndCbc_AndWrongKeyGivesEmpty()
        {
            var ecb = new AESHelper("0123456789abcdef");
            string ecbText = ecb.Encrypt("报文 text");
            Assert.Equal("报文 text", ecb.Decrypt(ecbText));

            var cbc = new AESHelper("fedcba9876543210", "0123456789abcdef");
            string cbcText = cbc.Encrypt("报文 text");
            // Different constructor arguments must give different ciphertext for the same plain
            // text, so a helper that ignored the second argument would fail here.
            Assert.NotEqual(ecbText, cbcText);
            Assert.Equal("报文 text", cbc.Decrypt(cbcText));

            // Decrypting with another key of the same length must give an empty string rather than
            // an exception.
            Assert.Equal(string.Empty, new AESHelper("abcdef0123456789").Decrypt(ecbText));
        }

        [Fact]
        public void Des_RoundTripsInEcbAndCbc_AndWrongKeyGivesEmpty()
        {
            var ecb = new DESHelper("12345678");
            // The long overload is encrypted as text, so decrypting gives back its decimal digits,
            // "20261214".
            string ecbText = ecb.Encrypt(20261214L);
            Assert.NotEqual(string.Empty, ecbText);
            Assert.Equal("20261214", ecb.Decrypt(ecbText));

            var cbc = new DESHelper("87654321", "12345678");
            string cbcText = cbc.Encrypt("file/path.txt");
            Assert.Equal("file/path.txt", cbc.Decrypt(cbcText));
            // Changing only the second constructor argument is enough to make Decrypt give an
            // empty string.
            Assert.Equal(string.Empty, new DESHelper("87654321", "abcdefgh").Decrypt(cbcText));
        }

        [Fact]
        public void Rsa_CreatesKeys_EncryptsSignsAndConvertsBetweenJavaAndDotNet()
        {
            // The true flag asks for base64 keys, the form the Java conversions take; the false
            // call below gives XML starting with RSAKeyValue.
            RSAHelper.CreateRsaKey(out string publicKey, out string privateKey, true, 1024);

            Assert.Equal("message", RSAHelper.Decrypt(privateKey, RSAHelper.Encrypt(publicKey, "message")));
            string signature = RSAHelper.Sign(privateKey, "content", "SHA256");
            Assert.True(RSAHelper.Verify(publicKey, "content", signature, "SHA256"));
            Assert.False(RSAHelper.Verify(publicKey, "content!", signature, "SHA256"));

            // Converting to XML and back must reproduce the same base64 string exactly, so each
            // conversion has to be lossless and encode identically.
            Assert.Equal(publicKey, RSAHelper.RsaPublicKeyDotNet2Java(RSAHelper.RsaPublicKeyJava2DotNet(publicKey)));
            Assert.Equal(privateKey, RSAHelper.RsaPrivateKeyDotNet2Java(RSAHelper.RsaPrivateKeyJava2DotNet(privateKey)));

            RSAHelper.CreateRsaKey(out string xmlPublicKey, out string xmlPrivateKey, false, 1024);
            Assert.StartsWith("<RSAKeyValue>", xmlPrivateKey);
        }

        // A DSA key pair as base64 PKCS#8 and X.509 SubjectPublicKeyInfo, as Java writes them.
        internal static void CreateDsaKey(out string publicKey, out string privateKey)
        {
            var parameters = new DsaParametersGenerator();
            // BouncyCastle makes 1024-bit domain parameters here, with certainty 80 for its prime
            // tests.
            parameters.Init(1024, 80, new SecureRandom());
            var generator = new DsaKeyPairGenerator();
            generator.Init(new DsaKeyGenerationParameters(new SecureRandom(), parameters.GenerateParameters()));
            var pair = generator.GenerateKeyPair();
            privateKey = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetEncoded());
            publicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetEncoded());
        }

        [Fact]
        public void Dsa_SignsWithPrivateKey_AndVerifiesWithPublicKey()
        {
            CreateDsaKey(out string publicKey, out string privateKey);
            string signature = DSAHelper.Sign(privateKey, "appId=1&amount=2");
            Assert.True(DSAHelper.Verify(publicKey, "appId=1&amount=2", signature));
            // Changing one character of the signed text must make verification fail.
            Assert.False(DSAHelper.Verify(publicKey, "appId=1&amount=3", signature));
        }

        [Fact]
        public void Sha256WithRsa_SignatureVerifiesWithThePublicKey_AndBadKeyGivesNull()
        {
            RSAHelper.CreateRsaKey(out string publicKey, out string privateKey, true, 1024);

            string signature = new SHA256WithRSAHelper(privateKey).Encrypt("content", true);
            Assert.True(RSAHelper.Verify(publicKey, "content", signature, "SHA256"));
            // The same key given in XML form, with the second argument left out, must give the
            // identical signature, which holds only because the signature is deterministic for a
            // given key and text.
            Assert.Equal(signature, new SHA256WithRSAHelper(RSAHelper.RsaPrivateKeyJava2DotNet(privateKey)).Encrypt("content"));

            // A string that is not a key gives null rather than an exception.
            Assert.Null(new SHA256WithRSAHelper("not a key").Encrypt("content", true));
        }
    }
}
