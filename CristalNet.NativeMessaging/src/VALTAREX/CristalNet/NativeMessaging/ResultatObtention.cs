/*
 * Holds the result of one request: the value obtained, the caller's identifier, and a list of
 * broken rules. Actions build it with either constructor, and the AjouterErreur overloads add
 * rules and return the same instance, so creating a result and adding an error fit in one
 * expression. ContientErreurBloquante is computed from the rules each time it is read.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALTAREX.CristalNet.NativeMessaging
{
    /// <summary>
    /// A broken rule has a code, a message, a severity and, for parameter errors, the name of the
    /// property at fault; its fields are readonly.
    /// </summary>
    public class RegleBrisee
    {
        public readonly string Code;
        public readonly string Message;
        public readonly SeveriteValidation Severite;
        public readonly string NomPropriete;

        public RegleBrisee(string code, string message, SeveriteValidation severite, string nomPropriete)
        {
            Code = code;
            Message = message;
            Severite = severite;
            NomPropriete = nomPropriete;
        }
    }

    public enum SeveriteValidation
    {
        Bloquant,
        Avertissement,
        Information
    }

    public class ResultatObtention
    {
        public ResultatObtention()
        {
            Regles = new List<RegleBrisee>();
        }

        public ResultatObtention(object resultat)
        {
            Regles = new List<RegleBrisee>();
            ObjetObtenu = resultat;
        }

        public object ObjetObtenu { get; set; }

        /// <summary>
        /// Computed on each read, this is true as soon as any rule has Bloquant severity, and false
        /// when the list is empty.
        /// </summary>
        public bool ContientErreurBloquante => Regles.Any(x => x.Severite == SeveriteValidation.Bloquant);

        public string IdentifiantAppelant { get; set; }

        public List<RegleBrisee> Regles { get; set; }

        /// <summary>
        /// Both overloads add a Bloquant rule, so after any call ContientErreurBloquante is true;
        /// this overload leaves NomPropriete empty.
        /// </summary>
        public ResultatObtention AjouterErreur(string code, string erreur)
        {
            Regles.Add(new RegleBrisee(code, erreur, SeveriteValidation.Bloquant, string.Empty));
            return this;
        }

        public ResultatObtention AjouterErreur(string code, string erreur, string nomPropriete)
        {
            Regles.Add(new RegleBrisee(code, erreur, SeveriteValidation.Bloquant, nomPropriete));
            return this;
        }
    }
}
