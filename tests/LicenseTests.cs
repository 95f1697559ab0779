/*
 * Checks the licence rules: a malformed key is refused with a fixed message, and without a licence
 * opening a Port or creating a VPort fails. The unlicensed cases run through TestPorts.Unlicensed
 * in a fresh AppDomain, so the Pro licence that TestPorts.Created sets for other tests does not
 * apply there.
 */
using System;
using Xunit;

namespace SerialNET.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void InvalidKeyIsRefused()
        {
            foreach (string key in new[] { "not a key", new string('A', 36) })
            {
                Exception e = Assert.Throws<Exception>(() => new License().LicenseKey = key);
                Assert.Equal("License key is invalid. Please visit http://serialtools.example", e.Message);
            }
        }

        [Fact]
        public void PortNeedsStandardLicence()
        {
            Exception e = Assert.Throws<Exception>(() => TestPorts.Unlicensed(() =>
            {
                Port p = new Port();
                try
                {
                    p.Enabled = true;
                }
                catch (Exception refused)
                {
                    // The message is wrapped before rethrowing so the assertion proves the
                    // exception came from Enabled and not from Dispose.
                    p.Dispose(); // closing needs no licence
                    throw new Exception("refused: " + refused.Message);
                }
            }));
            Assert.Equal("refused: You need at least a SerialTools Standard License", e.Message);
        }

        [Fact]
        public void VPortCreateNeedsProLicence()
        {
            Exception e = Assert.Throws<Exception>(() => TestPorts.Unlicensed(() =>
            {
                VPort v = new VPort();
                try
                {
                    v.Created = true;
                }
                finally
                {
                    // Dispose sits in finally, so the port is released even though setting Created
                    // throws, and the exception still reaches Assert.Throws.
                    v.Dispose();
                }
            }));
            Assert.Equal("Not a SerialTools Pro license", e.Message);
        }
    }
}
