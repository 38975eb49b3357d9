using System.Data.Common;
using System.Net;

namespace BraveNor.LIMS.DigitalSignature
{
    public static class QRTrackingSystemHelper
    {
        /// <summary>
        /// Hands the file to the QR tracking system ("Url=..." in the setting) under its tracking
        /// number. A failing status throws.
        /// </summary>
        public static void StoreTrackingAnswer(string trackingNumber, byte[] fileContent, string mimeType, string storeTrackingAnswerRequestSetting)
        {
            var setting = new DbConnectionStringBuilder { ConnectionString = storeTrackingAnswerRequestSetting };
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = mimeType;
                client.UploadData((string)setting["Url"] + trackingNumber, "PUT", fileContent);
            }
        }
    }
}
