/*
 * Checks that ParseLicenseXml reads every element and Param of a license and refuses both XML
 * without Component and text that is not XML. Also checks that demo expiry is counted from a given
 * start.
 */
using System;
using Xunit;

namespace DalbeTia.Licensing.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void ParseLicenseXmlReadsAWholeLicenseAndRefusesOthers()
        {
            License license = new License();
            Assert.True(license.ParseLicenseXml("<License><Component>Velocity</Component><Name>Velocity Enterprise</Name><ServerId>8F77-C3DA-3F56-4306</ServerId>"
                + "<SEN>SEN-1</SEN><PurchaseDate>01/15/2026</PurchaseDate><ExpirationDate>12/31/2027</ExpirationDate><Demo>false</Demo></License>"));
            Assert.Equal("Velocity", license.GetComponent());
            Assert.Equal("Velocity Enterprise", license.GetName());
            Assert.Equal("8F77-C3DA-3F56-4306", license.GetServerId());
            Assert.Equal("SEN-1", license.GetSEN());
            Assert.Equal(new DateTime(2026, 1, 15), license.GetPurchaseDate());
            Assert.Equal(new DateTime(2027, 12, 31), license.GetExpirationDate());
            Assert.False(license.IsDemoLicense());

            // This is well-formed XML but lacks Component, so the final check fails.
            Assert.False(new License().ParseLicenseXml("<License><Name>Velocity Enterprise</Name></License>"));
            // This is not XML, so LoadXml throws and the catch returns false.
            Assert.False(new License().ParseLicenseXml("Velocity Enterprise"));
        }

        [Fact]
        public void ParamsAndDemoExpiration()
        {
            License license = new License();
            Assert.True(license.ParseLicenseXml("<License><Component>Velocity</Component><Demo>true</Demo><Param Name=\"NumDoors\" Value=\"64\"/></License>"));
            Assert.Equal("64", license.GetLicenseParamByName("NumDoors").GetValue());
            Assert.Null(license.GetLicenseParamByName("NumReaders"));

            Assert.True(license.IsDemoLicense());
            // There is no ExpirationDate element, so the MaxValue default remains.
            Assert.Equal(DateTime.MaxValue, license.GetExpirationDate());
            license.SetDemoExpiration(new DateTime(2026, 1, 1));
            // The start and the expected end lie 90 days apart, which is the span
            // SetDemoExpiration adds.
            Assert.Equal(new DateTime(2026, 4, 1), license.GetExpirationDate());
        }
    }
}
