using System.Data.Common;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace BraveNor.LIMS.DigitalSignature
{
    public static class DigitalCertificationHelper
    {
        /// <summary>
        /// Signs fileContent with the key of the certificate that the setting names
        /// ("CertificatePath=...;Password=...") and returns a CMS SignedData holding the content.
        /// </summary>
        public static byte[] Sign(byte[] fileContent, string digitalSignatureSetting)
        {
            var setting = new DbConnectionStringBuilder { ConnectionString = digitalSignatureSetting };
            var certificate = new X509Certificate2((string)setting["CertificatePath"], (string)setting["Password"]);
            var signedCms = new SignedCms(new ContentInfo(fileContent), false);
            signedCms.ComputeSignature(new CmsSigner(certificate));
            return signedCms.Encode();
        }
    }
}
