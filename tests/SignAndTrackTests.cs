using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using Xunit;

namespace BraveNor.S2ReportsWCF.Tests
{
    public class SignAndTrackTests
    {
        private static readonly string Certificate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "signer.pfx");
        private static readonly byte[] Report = { 37, 80, 68, 70, 1, 2, 3 };

        [Fact]
        public void DigitalSign_ReturnsSignedDataHoldingTheFile()
        {
            // The second argument is a semicolon-separated list of Key=Value settings naming the
            // certificate file and its password.
            byte[] signed = new GeneralReportingViewer().DigitalSign(Report, "CertificatePath=" + Certificate + ";Password=test-pass");

            var cms = new SignedCms();
            cms.Decode(signed);
            // Passing true checks only the signature, not the certificate's chain of trust, so the
            // test certificate needs no trusted root.
            cms.CheckSignature(true);
            Assert.Equal(Report, cms.ContentInfo.Content);
            Assert.Equal("CN=Report Signer Test", cms.SignerInfos[0].Certificate.Subject);
        }

        [Fact]
        public void DigitalSign_ThrowsOnAWrongCertificatePassword()
        {
            Assert.ThrowsAny<CryptographicException>(() =>
                new GeneralReportingViewer().DigitalSign(Report, "CertificatePath=" + Certificate + ";Password=wrong"));
        }

        [Fact]
        public void StoreTrackingAnswer_StoresTheFileUnderItsNumber()
        {
            // Afterwards the file is expected at the tracking Url plus the number, served with the
            // MIME type passed here.
            byte[] returned = new GeneralReportingViewer().StoreTrackingAnswer("QR-42", Report, "application/pdf", "Url=" + StandIn.Prefix + "tracking/");

            Assert.Equal(Report, returned);
            using (var client = new WebClient())
            {
                Assert.Equal(Report, client.DownloadData(StandIn.Prefix + "tracking/QR-42"));
                Assert.Equal("application/pdf", client.ResponseHeaders[HttpResponseHeader.ContentType]);
            }
        }
    }
}
