/*
 * Runs the key-related actions end to end against software tokens. The ClesBranchees fixture plugs
 * two keys once for the whole class and points SOFTHSM2_CONF at their configuration. Each test
 * sends a JSON request through ExecuteurActionTests.Executer and checks ObjetObtenu or the Regles
 * of the response. One test points the variable at an empty token folder and restores it
 * afterwards. The signing test reads the certificate back through ServiceCle and verifies the
 * Base64 signature with its public key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using VALTAREX.CristalNet.Signature;
using Xunit;

namespace CristalNet.NativeMessaging.Tests
{
    /// <summary>
    /// Plugs two keys with the stubs script into a temporary folder; the tests that load the
    /// PKCS#11 library stay in this one class so that they never run in parallel.
    /// </summary>
    public class ClesBranchees : IDisposable
    {
        /// <summary>
        /// A random name under the temp folder gives each run a fresh tree, which Dispose deletes
        /// with everything the script wrote.
        /// </summary>
        public readonly string Dossier = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ClesBranchees()
        {
            Brancher("jeanne@essai.example", "/CN=Jeanne Tremblay/O=Essai", "1234");
            Brancher("paul@essai.example", "/CN=Paul Roy/O=Essai", "5678");
            // Set only after both keys exist. It points the token library at the configuration in
            // the fixture folder, and because Parcourir loads the library on each walk, a test
            // that changes this variable is seen by the next request.
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(Dossier, "softhsm2.conf"));
        }

        private void Brancher(string upn, string sujet, string pin)
        {
            var racine = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs from the test output folder until a folder holding stubs/brancher-cle.sh is
            // found.
            while (!File.Exists(Path.Combine(racine.FullName, "stubs", "brancher-cle.sh")))
            {
                racine = racine.Parent;
            }

            var script = Path.Combine(racine.FullName, "stubs", "brancher-cle.sh");
            // The script receives the folder, UPN, subject and PIN in that order. The folder path,
            // script path and subject are quoted because they may contain spaces.
            using (var processus = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" \"{Dossier}\" {upn} \"{sujet}\" {pin}") { UseShellExecute = false }))
            {
                processus.WaitForExit();
                // A non-zero exit makes the fixture constructor fail, which fails every test in
                // the class.
                Assert.Equal(0, processus.ExitCode);
            }
        }

        public void Dispose()
        {
            // The variable is cleared before the folder it points to is deleted.
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", null);
            Directory.Delete(Dossier, true);
        }
    }

    public class ActionDsqTests : IClassFixture<ClesBranchees>
    {
        /// <summary>
        /// Each test fills in the UPN, PIN and TIME placeholders. The lowercase property names are
        /// left untouched because Replace is case-sensitive.
        /// </summary>
        private const string Signature = "{\"action\":\"SIGNER\",\"identifiantAppelant\":\"s\",\"upn\":\"UPN\",\"pin\":\"PIN\",\"time\":\"TIME\"}";
        private readonly ClesBranchees _cles;

        public ActionDsqTests(ClesBranchees cles)
        {
            _cles = cles;
        }

        [Fact]
        public void ObtenirUpns_DonneLesUpnsDesClesBranchees()
        {
            var reponse = ExecuteurActionTests.Executer("{\"action\":\"ObtenirUpns\",\"identifiantAppelant\":\"u1\"}");

            // Sorted before comparing because the walk order over slots is not fixed.
            Assert.Equal(new[] { "jeanne@essai.example", "paul@essai.example" }, reponse["ObjetObtenu"].Select(x => (string)x).OrderBy(x => x));
        }

        [Fact]
        public void ObtenirUpns_SansCle_DonneUneListeVide()
        {
            // Created inside the fixture folder so that Dispose removes it too.
            var vide = Path.Combine(_cles.Dossier, "vide");
            Directory.CreateDirectory(Path.Combine(vide, "jetons"));
            // A configuration whose token directory is empty, so the library finds no token with a
            // key.
            File.WriteAllText(Path.Combine(vide, "softhsm2.conf"), $"directories.tokendir = {vide}/jetons\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(vide, "softhsm2.conf"));
            try
            {
                var reponse = ExecuteurActionTests.Executer("{\"action\":\"OBTENIRUPNS\",\"identifiantAppelant\":\"u2\"}");

                Assert.Empty(reponse["ObjetObtenu"]);
                Assert.False((bool)reponse["ContientErreurBloquante"]);
            }
            finally
            {
                // Restored in finally so that a failing assertion does not leave later tests
                // without keys.
                Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(_cles.Dossier, "softhsm2.conf"));
            }
        }

        [Fact]
        public void ObtenirUpnsEtSubjects_DonneChaqueUpnAvecSonSujet()
        {
            var reponse = ExecuteurActionTests.Executer("{\"action\":\"OBTENIRUPNSETSUBJECTSDESCERTIFICATS\",\"identifiantAppelant\":\"u3\"}");

            var certificats = reponse["ObjetObtenu"].ToDictionary(x => (string)x["Upn"], x => (string)x["Subject"]);
            Assert.Equal(2, certificats.Count);
            Assert.Contains("CN=Jeanne Tremblay", certificats["jeanne@essai.example"]);
            Assert.Contains("CN=Paul Roy", certificats["paul@essai.example"]);
        }

        [Fact]
        public void CleEstConnectee_VraiPourUnUpnBrancheSeulement()
        {
            // The mixed-case UPN checks that matching ignores case.
            var branchee = ExecuteurActionTests.Executer("{\"action\":\"CLEESTCONNECTEE\",\"identifiantAppelant\":\"c1\",\"upn\":\"Jeanne@Essai.example\"}");
            var absente = ExecuteurActionTests.Executer("{\"action\":\"CLEESTCONNECTEE\",\"identifiantAppelant\":\"c2\",\"upn\":\"autre@essai.example\"}");
            var sansUpn = ExecuteurActionTests.Executer("{\"action\":\"CLEESTCONNECTEE\",\"identifiantAppelant\":\"c3\"}");

            Assert.True((bool)branchee["ObjetObtenu"]);
            Assert.False((bool)absente["ObjetObtenu"]);
            // A missing upn is reported as a rule naming the property rather than as a false
            // result.
            Assert.Equal("upn", (string)sansUpn["Regles"][0]["NomPropriete"]);
        }

        [Fact]
        public void Signer_AvecLeBonNip_DonneUneSignatureVerifiable()
        {
            const string time = "2026-12-13T10:00:00.000Z";
            var reponse = ExecuteurActionTests.Executer(Signature.Replace("UPN", "paul@essai.example").Replace("PIN", "5678").Replace("TIME", time));

            var certificat = new ServiceCle().Parcourir((session, c, id) => ServiceCle.PorteUpn(c, "paul@essai.example") ? c : null);
            var signature = Convert.FromBase64String((string)reponse["ObjetObtenu"]);
            // SHA-256 with PKCS#1 padding mirrors CKM_SHA256_RSA_PKCS, so this passes only if the
            // token signed exactly the UTF-8 bytes of time.
            Assert.True(certificat.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(time), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void Signer_Erreurs()
        {
            var mauvaisNip = ExecuteurActionTests.Executer(Signature.Replace("UPN", "jeanne@essai.example").Replace("PIN", "9999").Replace("TIME", "2026-12-13T10:00:00.000Z"));
            var nonBranchee = ExecuteurActionTests.Executer(Signature.Replace("UPN", "autre@essai.example").Replace("PIN", "1234").Replace("TIME", "2026-12-13T10:00:00.000Z"));
            // This time lacks the T, milliseconds and Z of the form used in the other requests,
            // and is rejected with a format rule.
            var mauvaisFormat = ExecuteurActionTests.Executer(Signature.Replace("UPN", "jeanne@essai.example").Replace("PIN", "1234").Replace("TIME", "2026-12-13 10:00"));

            Assert.Contains("CKR_PIN_INCORRECT", (string)mauvaisNip["Regles"][0]["Message"]);
            Assert.StartsWith("Impossible d'accéder au dispositif d'accès SécurSanté", (string)nonBranchee["Regles"][0]["Message"]);
            Assert.Equal("Le paramètre time n'est pas au bon format", (string)mauvaisFormat["Regles"][0]["Message"]);
        }
    }
}
