/*
 * Checks that requests contain the parameters each action needs. Each method starts a new
 * ResultatObtention and adds one blocking rule per problem, named after the parameter. It checks
 * every parameter rather than stopping at the first error, so one reply can list several problems.
 * Callers stop when ContientErreurBloquante is true; later code relies on this and reads the
 * fields directly.
 */
using System;
using System.Globalization;

namespace VALTAREX.CristalNet.NativeMessaging.Message
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    internal interface IValidateurParametre
    {
        ResultatObtention ValiderParametreDeBase(JObject data);

        ResultatObtention ValiderSignature(JObject data);

        ResultatObtention ValiderUpn(JObject data);
    }

    internal class ValidateurParametre : IValidateurParametre
    {
        private const string ConstTime = "time";
        private const string ConstUpn = "upn";
        private const string ConstPin = "pin";
        /// <summary>
        /// The pattern is 24 characters long, which sets both the minimum length of "time" and the
        /// prefix that is parsed.
        /// </summary>
        private const string ConstFormatDate = "yyyy-MM-ddTHH:mm:ss.fffZ";
        private const string ConstAction = "action";
        private const string ConstIdentifiantAppelant = "identifiantAppelant";

        public ResultatObtention ValiderParametreDeBase(JObject data)
        {
            var resultat = new ResultatObtention();

            if (!ParametreEstPresentEtNonVide(ConstAction, data))
            {
                AjouterErreur(resultat, ConstAction);
            }

            if (!ParametreEstPresentEtNonVide(ConstIdentifiantAppelant, data))
            {
                AjouterErreur(resultat, ConstIdentifiantAppelant);
            }

            return resultat;
        }

        /// <summary>
        /// The format of "time" is checked only when the value is present and non-blank, so a
        /// missing time gives one error rather than two.
        /// </summary>
        public ResultatObtention ValiderSignature(JObject data)
        {
            var resultat = new ResultatObtention();

            if (!ParametreEstPresentEtNonVide(ConstTime, data))
            {
                AjouterErreur(resultat, ConstTime);
            }
            else if (!ValiderFormatDate(data))
            {
                resultat.AjouterErreur("NativeMessaging-ValiderSignature", "Le paramètre time n'est pas au bon format", ConstTime);
            }

            if (!ParametreEstPresentEtNonVide(ConstUpn, data))
            {
                AjouterErreur(resultat, ConstUpn);
            }

            // "pin" only has to exist, so an empty or whitespace pin passes, unlike time and upn.
            if (!ParametreEstPresent(ConstPin, data))
            {
                AjouterErreur(resultat, ConstPin);
            }

            return resultat;
        }

        public ResultatObtention ValiderUpn(JObject data)
        {
            var resultat = new ResultatObtention();

            if (!ParametreEstPresentEtNonVide(ConstUpn, data))
            {
                AjouterErreur(resultat, ConstUpn);
            }

            return resultat;
        }

        private void AjouterErreur(ResultatObtention resultat, string parametreAbsent)
        {
            // Every rule added through this helper uses the same code, and the parameter name
            // fills both the message and NomPropriete.
            resultat.AjouterErreur("NativeMessaging-Validation", "Le paramètre " + parametreAbsent + " n'est pas présent", parametreAbsent);
        }

        private bool ParametreEstPresentEtNonVide(string nomParametre, JObject data)
        {
            // Property names must match exactly here, and a value counts as empty when its text is
            // empty or only whitespace.
            return data.TryGetValue(nomParametre, out JToken jToken) && jToken != null && !string.IsNullOrWhiteSpace(jToken.ToString());
        }

        private bool ParametreEstPresent(string nomParametre, JObject data)
        {
            return data.TryGetValue(nomParametre, out JToken jToken) && jToken != null;
        }

        private bool ValiderFormatDate(JObject data)
        {
            // The value is read the same way as in ActionDsq.Signer, so both steps see the same
            // unquoted text.
            var time = data.GetValue(ConstTime, StringComparison.InvariantCultureIgnoreCase).ToString(Formatting.None).Trim('"');

            // Values shorter than the pattern fail here instead of making Substring throw.
            if (time.Length < ConstFormatDate.Length)
            {
                return false;
            }

            // Only the first 24 characters are parsed, so extra characters after a valid prefix
            // are ignored, and the value still passes.
            return DateTime.TryParseExact(time.Substring(0, ConstFormatDate.Length), ConstFormatDate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _);
        }
    }
}
