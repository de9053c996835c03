/*
 * Carries out the actions for the security key and certificates: checking that a key is connected,
 * listing UPNs or UPNs with certificate subjects, and signing a time value. Each method checks its
 * parameters with the validator, then calls the key or signature service, and wraps the outcome in
 * a ResultatObtention. Every exception is caught and turned into a blocking rule whose code names
 * the method, so callers get a result object rather than an exception.
 */
using VALTAREX.CristalNet.NativeMessaging.Message;
using VALTAREX.CristalNet.Signature;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace VALTAREX.CristalNet.NativeMessaging.Action
{
    internal interface IActionDsq
    {
        ResultatObtention ObtenirUpnsEtSubjectsDesCertificats();

        ResultatObtention ObtenirUPNs();

        ResultatObtention CleEstConnectee(JObject data);

        ResultatObtention Signer(JObject data);
    }

    internal class ActionDsq : IActionDsq
    {
        private readonly IValidateurParametre _validateurParametre;
        private readonly IServiceCle _serviceCle;
        private readonly IServiceSignature _serviceSignature;

        /// <summary>
        /// The parameterless constructor builds the concrete validator and services; the other
        /// constructor lets callers supply their own implementations.
        /// </summary>
        public ActionDsq() : this(new ValidateurParametre(), new ServiceCle(), new ServiceSignature()) { }

        public ActionDsq(IValidateurParametre validateurParametre, IServiceCle serviceCle, IServiceSignature serviceSignature)
        {
            _validateurParametre = validateurParametre;
            _serviceCle = serviceCle;
            _serviceSignature = serviceSignature;
        }

        public ResultatObtention CleEstConnectee(JObject data)
        {
            try
            {
                // If validation finds a blocking error, that result is returned as is and no
                // service is called, so the indexer below only runs once "upn" is known to be
                // present and non-blank.
                var resultat = _validateurParametre.ValiderUpn(data);

                if (resultat.ContientErreurBloquante)
                {
                    return resultat;
                }

                string upn = data["upn"].ToString();

                // The boolean from the key service becomes the result's ObjetObtenu.
                return new ResultatObtention(_serviceCle.CleEstConnectee(upn));
            }
            catch (Exception ex)
            {
                // The exception message becomes the rule text, and the rule has no property name.
                return new ResultatObtention().AjouterErreur("NativeMessaging-CleEstConnectee", ex.Message);
            }
        }

        public ResultatObtention ObtenirUPNs()
        {
            try
            {
                return new ResultatObtention(_serviceCle.ObtenirUpns());
            }
            catch (Exception ex)
            {
                return new ResultatObtention().AjouterErreur("NativeMessaging-ObtenirUPNs", ex.Message);
            }
        }

        public ResultatObtention ObtenirUpnsEtSubjectsDesCertificats()
        {
            try
            {
                return new ResultatObtention(_serviceCle.ObtenirUpnEtSubjectDesCertificats());
            }
            catch (Exception ex)
            {
                return new ResultatObtention().AjouterErreur("NativeMessaging-ObtenirUpnsEtSubjectsDesCertificats", ex.Message);
            }
        }

        /// <summary>
        /// Checks time, upn and pin, then confirms the key is connected, and only then signs with
        /// the time, upn and pin.
        /// </summary>
        public ResultatObtention Signer(JObject data)
        {
            try
            {
                var resultat = _validateurParametre.ValiderSignature(data);

                if (resultat.ContientErreurBloquante)
                {
                    return resultat;
                }

                string upn = data["upn"].ToString();

                // An unplugged key gets a fixed user-facing message here, so the signature service
                // is never called without a connected key.
                if (!_serviceCle.CleEstConnectee(upn))
                {
                    return new ResultatObtention().AjouterErreur("NativeMessaging-Signer", "Impossible d'accéder au dispositif d'accès SécurSanté. Assurez-vous d'avoir bien branché le dispositif d'accès SécurSanté.");
                }

                // ToString(Formatting.None) gives the token's JSON text, so a string keeps its
                // quotes, which Trim then removes; a JSON string "abc" becomes abc.
                string time = data.GetValue("time", StringComparison.InvariantCultureIgnoreCase).ToString(Formatting.None).Trim('"');
                // The pin is only checked for presence, not emptiness, so a blank pin can reach
                // the signature service.
                string pin = data["pin"].ToString();

                return new ResultatObtention(_serviceSignature.Signer(time, upn, pin));
            }
            catch (Exception ex)
            {
                return new ResultatObtention().AjouterErreur("NativeMessaging-Signer", ex.Message);
            }
        }
    }
}
