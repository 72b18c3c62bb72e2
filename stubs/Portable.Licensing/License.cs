/*
 * Replacement for Portable.Licensing (not served here), with only the members the program calls.
 * A licence is an XML document (<License> with Id, Customer, LicenseAttributes and a Signature).
 * Validation checks the ECDSA (SHA-256) signature, made over the document without its Signature
 * element, against the public key the caller passes (base64 DER), with BouncyCastle. A missing
 * or blank key, a missing signature or a signature that does not verify is a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Security;
using Portable.Licensing.Validation;

namespace Portable.Licensing
{
    /// <summary>
    /// Only Email is read here, whereas Portable.Licensing's Customer also has Name and Company.
    /// </summary>
    public class Customer
    {
        internal Customer(XElement element)
        {
            Email = (string)element?.Element("Email");
        }

        public string Email { get; }
    }

    public class LicenseAttributes
    {
        readonly XElement element;

        internal LicenseAttributes(XElement element) { this.element = element; }

        XElement Find(string key) => element?.Elements("Attribute").FirstOrDefault(a => (string)a.Attribute("name") == key);

        public bool Contains(string key) => Find(key) != null;

        public string Get(string key) => (string)Find(key);
    }

    public class License
    {
        readonly XElement document;

        License(XElement document) { this.document = document; }

        public static License Load(string xmlData) => new License(XElement.Parse(xmlData, LoadOptions.None));

        public Guid Id => Guid.Parse((string)document.Element("Id"));
        public Customer Customer => new Customer(document.Element("Customer"));
        public LicenseAttributes AdditionalAttributes => new LicenseAttributes(document.Element("LicenseAttributes"));

        public IStartValidationChain Validate() => new ValidationChain(this);

        internal bool VerifySignature(string publicKey)
        {
            string signature = (string)document.Element("Signature");
            if (string.IsNullOrWhiteSpace(publicKey) || string.IsNullOrWhiteSpace(signature))
                return false;
            try
            {
                var unsigned = new XElement(document);
                unsigned.Element("Signature").Remove();
                byte[] data = Encoding.UTF8.GetBytes(unsigned.ToString(SaveOptions.DisableFormatting));
                var verifier = SignerUtilities.GetSigner("SHA256withECDSA");
                verifier.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey)));
                verifier.BlockUpdate(data, 0, data.Length);
                return verifier.VerifySignature(Convert.FromBase64String(signature));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace Portable.Licensing.Validation
{
    public interface IValidationFailure
    {
        string Message { get; }
    }

    public interface IStartValidationChain
    {
        /// <summary>
        /// Only the signature step is offered, so AssertValidLicense yields at most one failure.
        /// Portable.Licensing's chain also has steps such as ExpirationDate and AssertThat, joined
        /// with And and When, which this stub lacks.
        /// </summary>
        IValidationChain Signature(string publicKey);
    }

    public interface IValidationChain
    {
        IEnumerable<IValidationFailure> AssertValidLicense();
    }

    class InvalidSignatureValidationFailure : IValidationFailure
    {
        public string Message => "The license signature and data do not match.";
    }

    class ValidationChain : IStartValidationChain, IValidationChain
    {
        readonly License license;
        string publicKey;

        public ValidationChain(License license) { this.license = license; }

        public IValidationChain Signature(string publicKey)
        {
            this.publicKey = publicKey;
            return this;
        }

        public IEnumerable<IValidationFailure> AssertValidLicense()
        {
            if (!license.VerifySignature(publicKey))
                yield return new InvalidSignatureValidationFailure();
        }
    }
}
