/*
 * Returns the workstation name: the local machine name by default or, when a CLIENTNAME
 * environment variable is defined, the CLIENTNAME value from the current user's "Volatile
 * Environment" registry key or from its first subkey.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace VALTAREX.CristalNet.NomPosteTravail
{
    internal class NomPoste : INomPoste
    {
        public string ObtenirNomPosteTravail()
        {
            // Obtenir le nom du poste de travail

            using (var registryKey = Registry.CurrentUser.OpenSubKey("Volatile Environment", true))
            {
                var computerName = Environment.MachineName;

                // ExpandEnvironmentVariables leaves an undefined variable's text unchanged, so a
                // differing result means CLIENTNAME is set.
                if (Environment.ExpandEnvironmentVariables("%CLIENTNAME%") != "%CLIENTNAME%")
                {
                    if (registryKey.GetValue("CLIENTNAME") != null)
                    {
                        computerName = registryKey.GetValue("CLIENTNAME").ToString();
                    }
                    else
                    {
                        // Only the first subkey name is searched when the value is absent from the
                        // key itself.
                        using (var subKey = registryKey.OpenSubKey(registryKey.GetSubKeyNames().First()))
                        {
                            if (subKey != null && subKey.GetValue("CLIENTNAME") != null)
                            {
                                computerName = subKey.GetValue("CLIENTNAME").ToString();
                            }
                        }
                    }
                }

                // Still the machine name if neither location held a CLIENTNAME value.
                return computerName;
            }
        }
    }
}
