/*
 * Sends the license id and the system drive's volume serial number to the configured license
 * server's activate endpoint, then turns the reply into exceptions. A normal return means the
 * server answered with a result code other than 1 or 2; a missing or unreadable reply throws.
 */
using RestSharp;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

using ValmeTec.Utils;
using RestSharp.Deserializers;

namespace ValmeTec.Utils
{
    public class ValmeTecWebClient
    {
        public class ActivateLicenseResponse
        {
            [DeserializeAs(Name="resultCode")]
            public int ResultCode { get; set; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnsureActiveLicense(Guid licenseId)
        {
            var client = new RestClient(Configuration.Instance.LicenseServer);
            client.Timeout = 5000;
            var request = new RestRequest("licenses/activate", Method.POST);
            request.AddParameter("licenseId", licenseId);
            request.AddParameter("systemId", Cove.Utils.Utilities.GetSystemIdentifier());
            // Treats every response body as JSON, whatever content type the server reports, so
            // ResultCode can still be read.
            request.OnBeforeDeserialization = resp => { resp.ContentType = "application/json"; };

            var response = client.Execute<ActivateLicenseResponse>(request);

            // Data is null when the request fails, exceeds the 5000 ms timeout or cannot be
            // deserialized; all of these are reported as a connection problem.
            if (response.Data == null)
            {
                throw new ApplicationException("There was a problem connecting to the ValmeTec activation service. Please check your internet connection and try again.");
            }

            // Any other code, including 0 when resultCode is absent from the body, falls through
            // as success.
            switch(response.Data.ResultCode)
            {
                case 1:
                    throw new ApplicationException("The license key you entered has been used on too many other machines. If you believe this to be incorrect please contact us at support@vendor.example");
                case 2: 
                    throw new ApplicationException("The license key you entered is not valid. Please ensure you have copied the entire key from the email you were sent. If you are still encountering issues, please contact us at support@vendor.example");
            }
        }
    }
}
