/*
 * Answers the two general requests: the workstation name and the file version of the running host
 * executable. Each value is wrapped as the ObjetObtenu of a new ResultatObtention, and neither
 * method catches exceptions.
 */
using VALTAREX.CristalNet.NomPosteTravail;
using System.Diagnostics;
using System.Reflection;

namespace VALTAREX.CristalNet.NativeMessaging.Action
{
    internal interface IActionGenerale
    {
        ResultatObtention ObtenirVersion();

        ResultatObtention ObtenirNomMachine();
    }

    internal class ActionGenerale : IActionGenerale
    {
        private readonly INomPoste _nomPoste;

        /// <summary>
        /// The parameterless constructor uses the concrete NomPoste; the other lets callers supply
        /// any INomPoste.
        /// </summary>
        public ActionGenerale()
        {
            _nomPoste = new NomPoste();
        }

        public ActionGenerale(INomPoste nomPoste)
        {
            _nomPoste = nomPoste;
        }

        public ResultatObtention ObtenirNomMachine()
        {
            return new ResultatObtention(_nomPoste.ObtenirNomPosteTravail());
        }

        public ResultatObtention ObtenirVersion()
        {
            // Reads FileVersion from the version resource of the file the executing assembly was
            // loaded from.
            var versionEmballage = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return new ResultatObtention(versionEmballage);
        }
    }
}
