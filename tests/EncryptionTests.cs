/*
 * Checks ValidateSalesOrder's EncryptString and DecryptString: a round trip must give back the
 * plain text, and text that is not Base64 must be refused.
 */
using System;
using Microsoft.Crm.Sdk.Samples;
using Xunit;

namespace Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void DecryptStringGivesBackWhatEncryptStringTook()
        {
            ValidateSalesOrder plugin = new ValidateSalesOrder();
            string cipherText = plugin.EncryptString("order 42, stock 7");
            Assert.NotEqual("order 42, stock 7", cipherText);
            Assert.Equal("order 42, stock 7", plugin.DecryptString(cipherText));
        }

        [Fact]
        public void DecryptStringRejectsTextThatIsNotBase64()
        {
            // The space and "!" are outside the Base64 alphabet.
            Assert.Throws<FormatException>(() => new ValidateSalesOrder().DecryptString("not base64!"));
        }
    }
}
