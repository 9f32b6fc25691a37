/*
 * Runs 002_SDFI against a local Python file exchange service, started per test with the
 * credentials agent and secret, to check deposit, listing, journal and download. Executer copies
 * the program afresh on each call and puts the login, URL and a new CheminXmlRetour directory
 * ahead of the test's lines; Lancer also requires exit code 0. Deposer uploads Contenu as
 * rapport.txt and returns the saved RetourDepot.xml. The service keeps its state between runs
 * within one test, so later calls see earlier deposits and downloads.
 */
using System.IO;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Les cinq opérations de 002_SDFI contre le stand-in du service d'échange de fichiers.</summary>
    public class SdfiTests
    {
        /// <summary>
        /// The é is non-ASCII, so the size check expects 19 UTF-8 bytes rather than 18 characters.
        /// </summary>
        const string Contenu = "Ligne 1\nLigne é 2\n";

        static Outils.Service Demarrer() => new Outils.Service("sdfi/sdfi.py", "agent", "secret");

        /// <summary>Lance SDFI sur le stand-in et rend son code de sortie et le dossier CheminXmlRetour.</summary>
        static (int Code, string Retour) Executer(Outils.Service service, params string[] lignes)
        {
            string retour = Directory.CreateTempSubdirectory("retour").FullName;
            // The refused-deposit test depends on Deposer's PassSDFI line, which comes after this
            // default, taking effect.
            var (code, _) = Outils.Lancer(Outils.Copier("002_SDFI"), "SDFI", ["LogSDFI=agent", "PassSDFI=secret",
                "UrlSDFI=http://127.0.0.1:" + service.Port + "/sdfi/", "CheminXmlRetour=" + retour, .. lignes]);
            return (code, retour);
        }

        /// <summary>Comme Executer, pour une exécution qui doit réussir ; rend le dossier CheminXmlRetour.</summary>
        static string Lancer(Outils.Service service, params string[] lignes)
        {
            var (code, retour) = Executer(service, lignes);
            Assert.Equal(0, code);
            return retour;
        }

        static XElement Deposer(Outils.Service service, string motDePasse = "secret")
        {
            string export = Path.Combine(Directory.CreateTempSubdirectory("export").FullName, "export.txt");
            File.WriteAllText(export, Contenu);
            // Even a refused deposit must exit with 0 and write RetourDepot.xml, because Deposer
            // goes through Lancer; the refusal test reads code 401 from that file.
            string retour = Lancer(service, "Fonction=Depot", "CheminFichierAExport=" + export, "NomFichierExport=rapport.txt", "PassSDFI=" + motDePasse);
            return XElement.Load(Path.Combine(retour, "RetourDepot.xml"));
        }

        static XElement Liste(Outils.Service service, string fonction, string fichier) =>
            XElement.Load(Path.Combine(Lancer(service, "Fonction=" + fonction), fichier));

        [Fact]
        public void Depot_enregistre_l_identifiant_le_nom_et_la_taille()
        {
            using var service = Demarrer();
            var depot = Deposer(service);

            Assert.NotEmpty((string)depot.Element("identifiant"));
            Assert.Equal("rapport.txt", (string)depot.Element("nom"));
            Assert.Equal(Encoding.UTF8.GetByteCount(Contenu), (int)depot.Element("taille"));
        }

        [Fact]
        public void Depot_refuse_sauve_le_refus_et_rien_n_est_stocke()
        {
            using var service = Demarrer();
            var refus = Deposer(service, "faux");

            Assert.Equal("401", (string)refus.Element("code"));
            // The empty file list shows that the service stored nothing for the refused deposit.
            Assert.Empty(Liste(service, "ListeFichier", "RetourListeFichier.xml").Elements());
        }

        [Fact]
        public void JournalDepot_liste_le_depot()
        {
            using var service = Demarrer();
            string identifiant = (string)Deposer(service).Element("identifiant");

            var fichier = Assert.Single(Liste(service, "JournalDepot", "RetourListeDepot.xml").Elements("fichier"));
            Assert.Equal(identifiant, (string)fichier.Element("identifiant"));
            Assert.Equal("rapport.txt", (string)fichier.Element("nom"));
        }

        [Fact]
        public void Telechargement_ecrit_les_memes_octets()
        {
            using var service = Demarrer();
            string identifiant = (string)Deposer(service).Element("identifiant");

            string retour = Lancer(service, "Fonction=Telechargement", "IdentifiantFichier=" + identifiant);

            // The download is saved in CheminXmlRetour under the identifiant as its file name, and
            // must match Contenu byte for byte, including the two-byte é.
            Assert.Equal(Encoding.UTF8.GetBytes(Contenu), File.ReadAllBytes(Path.Combine(retour, identifiant)));
        }

        [Fact]
        public void Telechargement_d_un_identifiant_inconnu_n_ecrit_rien()
        {
            using var service = Demarrer();

            var (code, retour) = Executer(service, "Fonction=Telechargement", "IdentifiantFichier=inconnu");

            Assert.NotEqual(0, code);
            Assert.Empty(Directory.GetFiles(retour));
        }

        [Fact]
        public void JournalRetrait_liste_le_retrait()
        {
            using var service = Demarrer();
            string identifiant = (string)Deposer(service).Element("identifiant");
            // The retrait journal is checked empty before the download, so the single entry found
            // afterwards can only come from that download.
            Assert.Empty(Liste(service, "JournalRetrait", "RetourListeRetrait.xml").Elements());

            Lancer(service, "Fonction=Telechargement", "IdentifiantFichier=" + identifiant);

            var retrait = Assert.Single(Liste(service, "JournalRetrait", "RetourListeRetrait.xml").Elements("fichier"));
            Assert.Equal(identifiant, (string)retrait.Element("identifiant"));
        }

        [Fact]
        public void ListeFichier_liste_le_fichier_tenu()
        {
            using var service = Demarrer();
            string identifiant = (string)Deposer(service).Element("identifiant");

            var fichier = Assert.Single(Liste(service, "ListeFichier", "RetourListeFichier.xml").Elements("fichier"));
            Assert.Equal(identifiant, (string)fichier.Element("identifiant"));
        }
    }
}
