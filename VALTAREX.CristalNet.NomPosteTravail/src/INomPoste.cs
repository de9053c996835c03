/*
 * Declares the contract for getting the name of the current workstation.
 */
namespace VALTAREX.CristalNet.NomPosteTravail
{
    interface INomPoste
    {
        string ObtenirNomPosteTravail();
    }
}
