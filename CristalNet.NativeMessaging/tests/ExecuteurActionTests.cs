/*
 * Drives ExecuteurAction in-process. Executer parses a JSON request and returns the JSON response
 * as a JObject, and ActionDsqTests uses it too. These tests check the generic response fields
 * IdentifiantAppelant, ContientErreurBloquante and Regles, and the tests together use action names
 * in several casings.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;
using VALTAREX.CristalNet.NativeMessaging.Action;
using Xunit;

namespace CristalNet.NativeMessaging.Tests
{
    public class ExecuteurActionTests
    {
        // Requests are read as TraitementMessage reads them: dates stay raw strings.
        internal static JObject Executer(string requete)
        {
            // Without DateParseHandling.None, Json.NET would turn an ISO time value into a
            // DateTime, and the action would no longer see the raw text whose format it checks.
            var data = JsonConvert.DeserializeObject<JObject>(requete, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            return JObject.Parse(new ExecuteurAction().Executer(data));
        }

        [Fact]
        public void GetMachineName_DonneLeNomDeLaMachine()
        {
            var reponse = Executer("{\"action\":\"getMachineName\",\"identifiantAppelant\":\"a1\"}");

            Assert.Equal(Environment.MachineName, (string)reponse["ObjetObtenu"]);
            Assert.Equal("a1", (string)reponse["IdentifiantAppelant"]);
            Assert.False((bool)reponse["ContientErreurBloquante"]);
        }

        [Fact]
        public void GetMachineName_AvecClientName_DonneLePosteDuClient()
        {
            // Records whether the key existed, so that cleanup deletes the whole key only when
            // this test created it.
            var cleExistait = Registry.CurrentUser.OpenSubKey("Volatile Environment") != null;
            var cle = Registry.CurrentUser.CreateSubKey("Volatile Environment");
            try
            {
                // The client name is written both to the environment and under the volatile
                // environment key.
                Environment.SetEnvironmentVariable("CLIENTNAME", "POSTE-DISTANT");
                cle.SetValue("CLIENTNAME", "POSTE-DISTANT");

                var reponse = Executer("{\"action\":\"GETMACHINENAME\",\"identifiantAppelant\":\"a2\"}");

                Assert.Equal("POSTE-DISTANT", (string)reponse["ObjetObtenu"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("CLIENTNAME", null);
                // false keeps DeleteValue from throwing if the value is already gone.
                cle.DeleteValue("CLIENTNAME", false);
                cle.Close();
                if (!cleExistait)
                {
                    Registry.CurrentUser.DeleteSubKeyTree("Volatile Environment");
                }
            }
        }

        [Fact]
        public void Version_DonneLaVersionDeFichierDeLExe()
        {
            var reponse = Executer("{\"action\":\"Version\",\"identifiantAppelant\":\"a3\"}");

            // The expected value is the assembly's file version attribute, not its assembly
            // version.
            var attendue = typeof(ExecuteurAction).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
            Assert.Equal(attendue, (string)reponse["ObjetObtenu"]);
        }

        [Fact]
        public void ActionInconnue_DonneUneErreurAvecLIdentifiant()
        {
            var reponse = Executer("{\"action\":\"Inconnue\",\"identifiantAppelant\":\"a5\"}");

            Assert.True((bool)reponse["ContientErreurBloquante"]);
            Assert.Equal("a5", (string)reponse["IdentifiantAppelant"]);
            Assert.Equal("La méthode Inconnue n'est pas supportée par l'extension de Cristal-Net", (string)reponse["Regles"][0]["Message"]);
        }

        [Fact]
        public void SansParametresDeBase_DonneLesDeuxErreursEtUnIdentifiantVide()
        {
            // An identifier of only a space counts as missing: both rules are reported, in the
            // order action then identifiantAppelant, and the identifier comes back empty.
            var reponse = Executer("{\"identifiantAppelant\":\" \"}");

            Assert.True((bool)reponse["ContientErreurBloquante"]);
            Assert.Equal(string.Empty, (string)reponse["IdentifiantAppelant"]);
            Assert.Equal(new[] { "action", "identifiantAppelant" }, reponse["Regles"].Select(x => (string)x["NomPropriete"]));
        }
    }
}
