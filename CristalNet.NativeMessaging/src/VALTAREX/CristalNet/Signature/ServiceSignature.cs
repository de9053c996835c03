/*
 * Signs a time string with the private key of the token whose certificate carries a given UPN and
 * returns the signature in Base64. All the work runs as a ServiceCle.Parcourir callback: it logs
 * in with the PIN on that token's session and finds the key whose CKA_ID equals the certificate's.
 * When no certificate carries the UPN, the walk returns null, and so does Signer.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALTAREX.CristalNet.Signature
{
    internal interface IServiceSignature
    {
        string Signer(string time, string upn, string pin);
    }

    internal class ServiceSignature : IServiceSignature
    {
        private readonly ServiceCle _serviceCle = new ServiceCle();

        public string Signer(string time, string upn, string pin)
        {
            // The signing runs inside the walk, so the library stays loaded until it is done.
            return _serviceCle.Parcourir((session, certificat, id) =>
            {
                // Certificates for other UPNs yield null, so the walk moves on to the next
                // certificate or token.
                if (!ServiceCle.PorteUpn(certificat, upn))
                {
                    return null;
                }

                // Login comes before the key search because private keys are only visible to a
                // logged-in user. A wrong PIN fails here, and the error carries CKR_PIN_INCORRECT,
                // as the tests check.
                session.Login(CKU.CKU_USER, pin);

                var fabriques = session.Factories;
                var modele = new List<IObjectAttribute>
                {
                    fabriques.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    fabriques.ObjectAttributeFactory.Create(CKA.CKA_ID, id)
                };
                // First throws if the token holds no private key with the certificate's ID.
                var cle = session.FindAllObjects(modele).First();
                // CKM_SHA256_RSA_PKCS hashes the UTF-8 bytes of time with SHA-256 and pads with
                // PKCS#1 v1.5. The tests verify the signature against exactly these choices.
                var signature = session.Sign(fabriques.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), cle, Encoding.UTF8.GetBytes(time));

                return Convert.ToBase64String(signature);
            });
        }
    }
}
