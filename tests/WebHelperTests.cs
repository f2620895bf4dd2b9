/*
 * Pins WebHelper's query string encoding and parsing and its JSON string escaping, as well as
 * CrySimpleCrypt's round trip and its refusal of another password or altered text.
 */
using System;
using System.Collections.Generic;
using Quatetec.Crypto;
using Quatetec.Helper;
using Xunit;

namespace Security.Tests
{
    public class WebHelperTests
    {
        [Fact]
        public void QueryStringEncodesValuesAndParsesBack()
        {
            var aData = new Dictionary<string, string>();
            aData["grant_type"] = "refresh_token";
            aData["redirect_uri"] = "x://y/z?a=1&b=(2)";
            aData["scope"] = "wl.signin onedrive";
            string sQuery = WebHelper.GetQueryString(aData);
            // Reserved characters become uppercase percent escapes, a space becomes %20 rather
            // than +, and the pairs keep their insertion order.
            Assert.Equal("grant_type=refresh_token&redirect_uri=x%3A%2F%2Fy%2Fz%3Fa%3D1%26b%3D%282%29&scope=wl.signin%20onedrive", sQuery);
            Assert.Equal(aData, WebHelper.ParseQueryStringDictionary(sQuery));

            // %2B decodes to a plus sign, and a key without "=" gets an empty value.
            var vFragment = WebHelper.ParseQueryStringDictionary("access_token=ab%2Bc&token_type=bearer&flag");
            Assert.Equal("ab+c", vFragment["access_token"]);
            Assert.Equal("bearer", vFragment["token_type"]);
            Assert.Equal("", vFragment["flag"]);
        }

        [Fact]
        public void JsonEscapeStringGivesContentWithoutQuotes()
        {
            // Quotes, backslashes and the newline are escaped, the slash is left as it is, and no
            // surrounding quotes are added.
            Assert.Equal("/a \\\"b\\\"\\\\c\\n.spm", WebHelper.JsonEscapeString("/a \"b\"\\c\n.spm"));
        }

        [Fact]
        public void CryptRoundTripsAndRefusesOtherPasswordOrDamagedText()
        {
            var aCrypt = new CrySimpleCrypt();
            aCrypt.SetPassword("client-id");
            string sPlain = "access\u00e9&refresh";
            string sEncrypted = aCrypt.Encrypt(sPlain);
            Assert.DoesNotContain("access", sEncrypted);
            Assert.Equal(sPlain, aCrypt.Decrypt(sEncrypted));

            var aOther = new CrySimpleCrypt();
            aOther.SetPassword("other-client-id");
            // ThrowsAny accepts an exception of any type, so the test only requires that
            // decryption fails.
            Assert.ThrowsAny<Exception>(() => aOther.Decrypt(sEncrypted));

            char[] vDamaged = sEncrypted.ToCharArray();
            // The character at index 30 is always replaced by a different one, A or B.
            vDamaged[30] = (vDamaged[30] == 'A') ? 'B' : 'A';
            Assert.ThrowsAny<Exception>(() => aCrypt.Decrypt(new string(vDamaged)));
        }
    }
}
