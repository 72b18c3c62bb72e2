/*
 * Checks that LicenseManager.FilterUserInputedLicense returns only the key text from three kinds
 * of pasted input: a full purchase email with prose around the marker lines, the marker block
 * alone, and the bare key with no markers. Every case expects the very same string. So the marker
 * lines, the line breaks around them and any surrounding text must all be dropped, while the key
 * itself passes through unchanged.
 */
using NUnit.Framework;
using ValmeTec.Logic;
using ValmeTec.Types;

namespace ValmeTec.LicenseTests
{
    [TestFixture]
    class LicenseManagerTests
    {
        /// <summary>
        /// The key sits on its own line between the BEGIN and END marker lines, with greeting text
        /// above and sign-off text below. The result must equal only that middle line, with no
        /// marker text and no trailing line break.
        /// </summary>
        [Test]
        public void ExtractsLicenseFromEmail() 
        {
            // A verbatim string, so its line breaks are real line breaks in the input. The
            // expected value carries none, so the filter must not keep any line break next to the
            // key.
            var email = 
@"Dear Jane Sample,

Thank you for your order. Please find your invoice and license certificate(s) attached.

We recommend saving this email for future reference. And feel free to contact us with any questions.

===== LICENSE BEGIN =====
PExpY2Vuc2U+DQogIDxJZD5kZTU3ZTUyMi1hZDEwLTRjM2EtYTRjOC1iYjg5ODkxOTQzOTc8L0lkPg0KICA8VHlwZT5TdGFuZGFyZDwvVHlwZT4NCiAgPExpY2Vuc2VBdHRyaWJ1dGVzPg0KICAgIDxBdHRyaWJ1dGUgbmFtZT0iTWFpbnRlbmFuY2VVbnRpbCI+MjAxNi0wNi0wMzwvQXR0cmlidXRlPg0KICA8L0xpY2Vuc2VBdHRyaWJ1dGVzPg0KICA8UHJvZHVjdEZlYXR1cmVzPg0KICAgIDxGZWF0dXJlIG5hbWU9IlByb2R1Y3QiPlBvcENhc3Q8L0ZlYXR1cmU+DQogIDwvUHJvZHVjdEZlYXR1cmVzPg0KICA8Q3VzdG9tZXI+DQogICAgPE5hbWU+Q29yeSBUaG9tcHNvbjwvTmFtZT4NCiAgICA8RW1haWw+Y29yeWp0aG9tcHNvbkBnbWFpbC5jb208L0VtYWlsPg0KICA8L0N1c3RvbWVyPg0KICA8U2lnbmF0dXJlPk1FUUNJQU1vbTRCeXVRaGtqQ3pDLzRyU3hlVVdRdHB6SnlKeXNpS25BR1M1VGdQeUFpQVFVY01GUTc3Zm84YVFmUXJvUVd6TklMMTlteHlsZUY0clhGTlI5WXNqQ1E9PTwvU2lnbmF0dXJlPg0KPC9MaWNlbnNlPg==
===== LICENSE END =====

Thanks again!

Yours truly,
ValmeTec Team
http://www.castvendor.example";

            // The input goes in as one string, the way a user would paste the whole email into a
            // single box.
            var license = LicenseManager.FilterUserInputedLicense(email);
            Assert.AreEqual("PExpY2Vuc2U+DQogIDxJZD5kZTU3ZTUyMi1hZDEwLTRjM2EtYTRjOC1iYjg5ODkxOTQzOTc8L0lkPg0KICA8VHlwZT5TdGFuZGFyZDwvVHlwZT4NCiAgPExpY2Vuc2VBdHRyaWJ1dGVzPg0KICAgIDxBdHRyaWJ1dGUgbmFtZT0iTWFpbnRlbmFuY2VVbnRpbCI+MjAxNi0wNi0wMzwvQXR0cmlidXRlPg0KICA8L0xpY2Vuc2VBdHRyaWJ1dGVzPg0KICA8UHJvZHVjdEZlYXR1cmVzPg0KICAgIDxGZWF0dXJlIG5hbWU9IlByb2R1Y3QiPlBvcENhc3Q8L0ZlYXR1cmU+DQogIDwvUHJvZHVjdEZlYXR1cmVzPg0KICA8Q3VzdG9tZXI+DQogICAgPE5hbWU+Q29yeSBUaG9tcHNvbjwvTmFtZT4NCiAgICA8RW1haWw+Y29yeWp0aG9tcHNvbkBnbWFpbC5jb208L0VtYWlsPg0KICA8L0N1c3RvbWVyPg0KICA8U2lnbmF0dXJlPk1FUUNJQU1vbTRCeXVRaGtqQ3pDLzRyU3hlVVdRdHB6SnlKeXNpS25BR1M1VGdQeUFpQVFVY01GUTc3Zm84YVFmUXJvUVd6TklMMTlteHlsZUY0clhGTlI5WXNqQ1E9PTwvU2lnbmF0dXJlPg0KPC9MaWNlbnNlPg==", license);
        }

        /// <summary>
        /// Covers the edge where nothing at all comes before the BEGIN marker, which starts at
        /// index zero. Nothing comes after the END marker either, not even a final line break.
        /// </summary>
        [Test]
        public void Correct_Email_Block_Is_Fetched_If_License_At_Start_Of_String()
        {
            // Same key and markers as the email test, with all the surrounding prose removed.
            const string email = @"===== LICENSE BEGIN =====
PExpY2Vuc2U+DQogIDxJZD5kZTU3ZTUyMi1hZDEwLTRjM2EtYTRjOC1iYjg5ODkxOTQzOTc8L0lkPg0KICA8VHlwZT5TdGFuZGFyZDwvVHlwZT4NCiAgPExpY2Vuc2VBdHRyaWJ1dGVzPg0KICAgIDxBdHRyaWJ1dGUgbmFtZT0iTWFpbnRlbmFuY2VVbnRpbCI+MjAxNi0wNi0wMzwvQXR0cmlidXRlPg0KICA8L0xpY2Vuc2VBdHRyaWJ1dGVzPg0KICA8UHJvZHVjdEZlYXR1cmVzPg0KICAgIDxGZWF0dXJlIG5hbWU9IlByb2R1Y3QiPlBvcENhc3Q8L0ZlYXR1cmU+DQogIDwvUHJvZHVjdEZlYXR1cmVzPg0KICA8Q3VzdG9tZXI+DQogICAgPE5hbWU+Q29yeSBUaG9tcHNvbjwvTmFtZT4NCiAgICA8RW1haWw+Y29yeWp0aG9tcHNvbkBnbWFpbC5jb208L0VtYWlsPg0KICA8L0N1c3RvbWVyPg0KICA8U2lnbmF0dXJlPk1FUUNJQU1vbTRCeXVRaGtqQ3pDLzRyU3hlVVdRdHB6SnlKeXNpS25BR1M1VGdQeUFpQVFVY01GUTc3Zm84YVFmUXJvUVd6TklMMTlteHlsZUY0clhGTlI5WXNqQ1E9PTwvU2lnbmF0dXJlPg0KPC9MaWNlbnNlPg==
===== LICENSE END =====";

            var license = LicenseManager.FilterUserInputedLicense(email);
            Assert.AreEqual("PExpY2Vuc2U+DQogIDxJZD5kZTU3ZTUyMi1hZDEwLTRjM2EtYTRjOC1iYjg5ODkxOTQzOTc8L0lkPg0KICA8VHlwZT5TdGFuZGFyZDwvVHlwZT4NCiAgPExpY2Vuc2VBdHRyaWJ1dGVzPg0KICAgIDxBdHRyaWJ1dGUgbmFtZT0iTWFpbnRlbmFuY2VVbnRpbCI+MjAxNi0wNi0wMzwvQXR0cmlidXRlPg0KICA8L0xpY2Vuc2VBdHRyaWJ1dGVzPg0KICA8UHJvZHVjdEZlYXR1cmVzPg0KICAgIDxGZWF0dXJlIG5hbWU9IlByb2R1Y3QiPlBvcENhc3Q8L0ZlYXR1cmU+DQogIDwvUHJvZHVjdEZlYXR1cmVzPg0KICA8Q3VzdG9tZXI+DQogICAgPE5hbWU+Q29yeSBUaG9tcHNvbjwvTmFtZT4NCiAgICA8RW1haWw+Y29yeWp0aG9tcHNvbkBnbWFpbC5jb208L0VtYWlsPg0KICA8L0N1c3RvbWVyPg0KICA8U2lnbmF0dXJlPk1FUUNJQU1vbTRCeXVRaGtqQ3pDLzRyU3hlVVdRdHB6SnlKeXNpS25BR1M1VGdQeUFpQVFVY01GUTc3Zm84YVFmUXJvUVd6TklMMTlteHlsZUY0clhGTlI5WXNqQ1E9PTwvU2lnbmF0dXJlPg0KPC9MaWNlbnNlPg==", license);
        }

         /// <summary>
         /// With no markers at all, the whole input is the key. The filter must return it as it is,
         /// not an empty string or null.
         /// </summary>
         [Test]
        public void Correct_RawLicense_Block_Is_Fetched()
        {
            // Named email, but it holds only the key text on a single line.
            const string email = @"PExpY2Vuc2U+DQogIDxJZD5kZTU3ZTUyMi1hLTLkRVXxT0SgIPIzFS4cEjn8RDxvTLBaEAr4G5ggXf9XMDP6XQqxDV8IyPVhYWRbUYcpFIilFS4GHcQzZLuhN0Ipv1NScGRuqEK0sEYzNe3QIONuHWsSzRYxlRE4tSQevjRpCX1uOFRggmLouvMgP4DNxsAmqZM+WfYfAq8yEo0kNrqjIMP0iyvdiIAzJl2UWXN1S7zcI6Nbf4KRoRYoaZI1zUWlSr7EEAN9NTSlOIIjbUXiBPF3qcAdIk0RLFQaFQvMECN6mGQkHS7mwAN3SwKhl8N9G7VkRfTzlTQih5T3G6EjJVF6gmM+QEukGXsmNVIpTUDyzTNjXKT9alZxXg1UMSV1M1AeoJ8kAOI+DFtvTDTxCM4zoMX+Q66lkCKWiB5myTVvhnrtEmUtID7JKuCdRAP0EK0luBa+P38trEa9hL2uuUNxejBehHPdqI8qg527S3EiROcgZx4CADV1R8S2f3XhzXFxPq7YEJX2B6mmyaN0aZVzPv7IJXQEIZ3lmQRWbLYYoLfzA9iRNmMkQ0pgNDuCmWU9EmxImVGfB58AQ7D6YTwXkPNiBSXNW13JFXm5Tt05IVUcBWFdLQi4PbmRGGgzyLfmCIK9yltSBtQ1DEYdY4A4NHnqV8dggsF3kAKlVp4JQG4NlKVyxoRbQx==";

            var license = LicenseManager.FilterUserInputedLicense(email);
            Assert.AreEqual("PExpY2Vuc2U+DQogIDxJZD5kZTU3ZTUyMi1hLTLkRVXxT0SgIPIzFS4cEjn8RDxvTLBaEAr4G5ggXf9XMDP6XQqxDV8IyPVhYWRbUYcpFIilFS4GHcQzZLuhN0Ipv1NScGRuqEK0sEYzNe3QIONuHWsSzRYxlRE4tSQevjRpCX1uOFRggmLouvMgP4DNxsAmqZM+WfYfAq8yEo0kNrqjIMP0iyvdiIAzJl2UWXN1S7zcI6Nbf4KRoRYoaZI1zUWlSr7EEAN9NTSlOIIjbUXiBPF3qcAdIk0RLFQaFQvMECN6mGQkHS7mwAN3SwKhl8N9G7VkRfTzlTQih5T3G6EjJVF6gmM+QEukGXsmNVIpTUDyzTNjXKT9alZxXg1UMSV1M1AeoJ8kAOI+DFtvTDTxCM4zoMX+Q66lkCKWiB5myTVvhnrtEmUtID7JKuCdRAP0EK0luBa+P38trEa9hL2uuUNxejBehHPdqI8qg527S3EiROcgZx4CADV1R8S2f3XhzXFxPq7YEJX2B6mmyaN0aZVzPv7IJXQEIZ3lmQRWbLYYoLfzA9iRNmMkQ0pgNDuCmWU9EmxImVGfB58AQ7D6YTwXkPNiBSXNW13JFXm5Tt05IVUcBWFdLQi4PbmRGGgzyLfmCIK9yltSBtQ1DEYdY4A4NHnqV8dggsF3kAKlVp4JQG4NlKVyxoRbQx==", license);
        }
    }
}
