/*
 * Lists the certificates stored on PKCS#11 tokens and matches them by UPN. Parcourir loads the
 * library named by the CheminLibrairiePkcs11 app setting, opens a read-only session on each
 * initialized token that is present, and hands every certificate object to a callback until one
 * returns non-null. CleEstConnectee and ObtenirUpnEtSubjectDesCertificats are both such callbacks:
 * the first stops at the first certificate carrying the UPN, while the second always returns null
 * so the whole walk runs and every certificate is collected. ObtenirUpns only projects that
 * collection.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace VALTAREX.CristalNet.Signature
{
    internal interface IServiceCle
    {
        bool CleEstConnectee(string upn);

        List<string> ObtenirUpns();

        List<UpnEtSubject> ObtenirUpnEtSubjectDesCertificats();
    }

    internal class UpnEtSubject
    {
        public string Upn { get; set; }

        public string Subject { get; set; }
    }

    internal class ServiceCle : IServiceCle
    {
        public bool CleEstConnectee(string upn)
        {
            // The lambda returns the certificate only on a match, so the walk stops at the first
            // key carrying the UPN. A non-null result therefore means true, and no match gives
            // null and false.
            return Parcourir((session, certificat, id) => PorteUpn(certificat, upn) ? certificat : null) != null;
        }

        public List<string> ObtenirUpns()
        {
            return ObtenirUpnEtSubjectDesCertificats().Select(x => x.Upn).ToList();
        }

        public List<UpnEtSubject> ObtenirUpnEtSubjectDesCertificats()
        {
            var certificats = new List<UpnEtSubject>();
            // The type argument is given explicitly because a lambda that only returns null gives
            // nothing to infer T from. Returning null keeps the walk going over all certificates
            // on all tokens.
            Parcourir<object>((session, certificat, id) =>
            {
                certificats.Add(new UpnEtSubject { Upn = ObtenirUpn(certificat), Subject = certificat.Subject });
                return null;
            });
            return certificats;
        }

        internal static string ObtenirUpn(X509Certificate2 certificat)
        {
            // UpnName reads the UPN from the certificate's subject alternative name, and false
            // asks for the subject's name rather than the issuer's.
            return certificat.GetNameInfo(X509NameType.UpnName, false);
        }

        internal static bool PorteUpn(X509Certificate2 certificat, string upn)
        {
            return string.Equals(ObtenirUpn(certificat), upn, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks the certificates of the plugged keys and hands each one, with its CKA_ID and an
        /// open session on its token, to traiter until it returns a value. The PKCS#11 library is
        /// loaded for each walk so that a key plugged or pulled while the host runs is seen.
        /// </summary>
        internal T Parcourir<T>(Func<ISession, X509Certificate2, byte[], T> traiter) where T : class
        {
            var fabriques = new Pkcs11InteropFactories();
            string chemin = ConfigurationManager.AppSettings["CheminLibrairiePkcs11"];
            // The template filters on class alone, so it matches every certificate object on the
            // token whatever its ID or label.
            var modele = new List<IObjectAttribute> { fabriques.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };

            using (var librairie = fabriques.Pkcs11LibraryFactory.LoadPkcs11Library(fabriques, chemin, AppType.MultiThreaded))
            {
                foreach (var slot in librairie.GetSlotList(SlotsType.WithTokenPresent))
                {
                    // Tokens that are present but not initialized are skipped before any session
                    // is opened on them.
                    if (!slot.GetTokenInfo().TokenFlags.TokenInitialized)
                    {
                        continue;
                    }

                    using (var session = slot.OpenSession(SessionType.ReadOnly))
                    {
                        foreach (var objet in session.FindAllObjects(modele))
                        {
                            // Index 0 is CKA_VALUE, the DER bytes of the certificate, and index 1
                            // is CKA_ID, in the order the list asks for them. The ID is what
                            // ServiceSignature uses to find the matching private key.
                            var attributs = session.GetAttributeValue(objet, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                            var resultat = traiter(session, new X509Certificate2(attributs[0].GetValueAsByteArray()), attributs[1].GetValueAsByteArray());

                            if (resultat != null)
                            {
                                // Returning here disposes the session and the library on the way
                                // out, so a callback result must not hold on to the session.
                                return resultat;
                            }
                        }
                    }
                }
            }

            // Reached when no token is present, no certificate is found, or the callback returned
            // null for every certificate.
            return null;
        }
    }
}
