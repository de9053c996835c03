/*
 * Sends one parsed request to the matching action and returns the JSON reply text. The validator
 * first checks that "action" and "identifiantAppelant" are present. The action name is then
 * matched without regard to case, and the caller's identifier is copied into the result so the
 * reply can be matched to its request.
 */
using VALTAREX.CristalNet.NativeMessaging.Message;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace VALTAREX.CristalNet.NativeMessaging.Action
{
    internal interface IExecuteurAction
    {
        string Executer(JObject data);
    }

    internal class ExecuteurAction : IExecuteurAction
    {
        private readonly IActionGenerale _actionGenerale;
        private readonly IActionDsq _actionDsq;
        private readonly IValidateurParametre _validateurParametre;

        public ExecuteurAction() : this(new ActionGenerale(), new ActionDsq(), new ValidateurParametre()) { }

        public ExecuteurAction(IActionGenerale actionGenerale, IActionDsq actionDsq, IValidateurParametre validateur)
        {
            _actionGenerale = actionGenerale;
            _actionDsq = actionDsq;
            _validateurParametre = validateur;
        }

        /// <summary>
        /// Every path returns serialized JSON except "EXIT", which ends the process without
        /// returning.
        /// </summary>
        public string Executer(JObject data)
        {
            var resultat = _validateurParametre.ValiderParametreDeBase(data);

            if (resultat.ContientErreurBloquante)
            {
                // When the basic parameters are missing, the caller's identifier may be absent as
                // well, so the reply carries an empty one.
                return PreparerReponse(resultat, string.Empty);
            }

            string action = data["action"].Value<string>();
            string identifiantAppelant = data["identifiantAppelant"].Value<string>();

            // Names are upper-cased with the invariant culture before matching, so "signer" and
            // "Signer" both select the "SIGNER" case.
            switch (action.ToUpperInvariant())
            {
                case "GETMACHINENAME":
                    resultat = _actionGenerale.ObtenirNomMachine();
                    break;

                case "SIGNER":
                    resultat = _actionDsq.Signer(data);
                    break;

                case "VERSION":
                    resultat = _actionGenerale.ObtenirVersion();
                    break;

                case "CLEESTCONNECTEE":
                    resultat = _actionDsq.CleEstConnectee(data);
                    break;

                case "OBTENIRUPNS":
                    resultat = _actionDsq.ObtenirUPNs();
                    break;

                case "OBTENIRUPNSETSUBJECTSDESCERTIFICATS":
                    resultat = _actionDsq.ObtenirUpnsEtSubjectsDesCertificats();
                    break;

                // The host stops at once, with no reply.
                case "EXIT":
                    Environment.Exit(0);
                    break;

                default:
                    // An unknown name becomes a blocking rule whose message contains the name as
                    // received, before upper-casing.
                    resultat = new ResultatObtention().AjouterErreur("NativeMessaging-ExecuteurAction", $"La méthode {action} n'est pas supportée par l'extension de Cristal-Net");
                    break;

            }

            return PreparerReponse(resultat, identifiantAppelant);
        }

        /// <summary>
        /// Json.NET serializes the whole result, including the computed ContientErreurBloquante,
        /// the list of rules and the caller identifier.
        /// </summary>
        private string PreparerReponse(ResultatObtention resultat, string identifiantAppelant)
        {
            resultat.IdentifiantAppelant = identifiantAppelant;
            return JsonConvert.SerializeObject(resultat);
        }
    }
}
