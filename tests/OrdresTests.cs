/*
 * Drives the Comedec program's ComedecLink order functions and checks two things per run: the
 * order XML filled in ComedecLink-4.0.0/in, and the record the batch writes of the order it
 * received. Commander passes one fixed set of instruction values for every function, so all
 * expected values come from the single table Attendu. Each test only names which parameters the
 * order must carry and in what sequence. Commander returns the program directory so that callers,
 * PdfManifesteTests included, can inspect further files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Les ordres ComedecLink : le programme remplit le modèle de ComedecLink-4.0.0/in et lance le
    /// batch, dont le stand-in enregistre l'ordre reçu.
    /// </summary>
    public class OrdresTests
    {
        /// <summary>
        /// Namespace of the Id and Parameter elements in the filled order; the batch record's
        /// Parameter elements are read without a namespace.
        /// </summary>
        static readonly XNamespace As = "http://xml.ants.interieur.gouv.fr/schema";

        /// <summary>
        /// Expected value for each order parameter name, matching the instruction lines sent by
        /// Commander. The values enveloppe.xml and demande.xml appear under two parameter names
        /// each. fichierSortie is left out because it differs per test.
        /// </summary>
        static readonly Dictionary<string, string> Attendu = new()
        {
            ["idSysteme"] = "7", ["libelle"] = "Actes du jour", ["identifiantPfecd"] = "1234", ["statut"] = "TRAITE",
            ["param"] = "p1", ["fichierEnveloppe"] = "enveloppe.xml", ["fichierDemande"] = "demande.xml",
            ["enveloppeReponse"] = "enveloppeReponse.xml", ["reponse"] = "reponse.pdf", ["signature"] = "reponse.sig",
            ["listeReference"] = "REF1;REF2", ["mode"] = "complet", ["preuveSignature"] = "preuve.xml",
            ["enveloppeDemande"] = "enveloppe.xml", ["demande"] = "demande.xml",
            ["signatureManifest"] = "demande_manifeste.sig", ["manifest"] = "demande_manifeste.txt",
        };

        /// <summary>
        /// Each call creates a new temporary directory, so output files from different tests never
        /// collide.
        /// </summary>
        static string Temporaire(string nom) => Path.Combine(Directory.CreateTempSubdirectory("sortie").FullName, nom);

        /// <summary>
        /// Lance la fonction avec toutes les clés, vérifie l'ordre enregistré (Id et paramètres) et
        /// la trace du stand-in, et rend le dossier du programme (copié ici, sauf s'il est donné).
        /// </summary>
        internal static string Commander(string fonction, string modele, string parametres, string fichierSortie, string retour = "", string dossier = null)
        {
            dossier ??= Outils.Copier("001_Comedec");
            var (code, _) = Outils.Lancer(dossier, "Comedec", "Fonction=" + fonction, "IdInstruction=42", "IdSysteme=7",
                "Libelle=Actes du jour", "IdentifiantPfecd=1234", "Statut=TRAITE", "Param=p1",
                "NomFichierEnveloppeDemande=enveloppe.xml", "NomFichierDemande=demande.xml",
                "NomEnveloppeReponse=enveloppeReponse.xml", "NomReponsePDF=reponse.pdf", "Signature=reponse.sig",
                "ListeIdentifiant=REF1;REF2", "mode=complet", "preuveSignature=preuve.xml", "Manifeste=demande_manifeste.txt",
                "fichierSortie=" + fichierSortie, "RetourCheminFichier=" + retour);
            Assert.Equal(0, code);
            // A per-call copy, so adding this run's fichierSortie never changes the static table.
            var attendu = new Dictionary<string, string>(Attendu) { ["fichierSortie"] = fichierSortie };
            // Order matters: both the filled order and the batch record must list exactly these
            // space-separated names, in this sequence.
            string[] noms = parametres.Split(' ');

            var ordre = XDocument.Load(Path.Combine(dossier, "ComedecLink-4.0.0", "in", modele));
            Assert.Equal("42", ordre.Root.Element(As + "Id").Value);
            // A Parameter's name is its first child's text, and its value is its last child's
            // text, trimmed.
            var valeurs = ordre.Descendants(As + "Parameter").Select(p => (p.Elements().First().Value, p.Elements().Last().Value.Trim()));
            Assert.Equal(noms.Select(n => (n, attendu[n])), valeurs);

            // When the order carries fichierSortie, the record is read from that path; otherwise
            // it is read from ComedecLink-4.0.0/out under the order's file name. Attendre polls
            // until the file appears.
            string trace = noms.Contains("fichierSortie") ? fichierSortie : Path.Combine(dossier, "ComedecLink-4.0.0", "out", modele);
            var enregistre = XDocument.Load(Outils.Attendre(trace)).Root;
            Assert.Equal(modele, (string)enregistre.Attribute("order"));
            Assert.Equal("42", (string)enregistre.Attribute("id"));
            Assert.Equal(noms.Select(n => (n, attendu[n])), enregistre.Descendants("Parameter").Select(p => ((string)p.Attribute("name"), p.Value)));
            return dossier;
        }

        [Theory]
        [InlineData("RecuperationECListe", "RepAuthentificationRecupECListe.xml", "idSysteme libelle fichierSortie")]
        [InlineData("RecuperationECListeStatut", "RepAuthentificationRecupECListeStatut.xml", "idSysteme libelle statut param fichierSortie")]
        [InlineData("RecuperationEC", "RepAuthentificationRecupEC.xml", "idSysteme libelle identifiantPfecd fichierEnveloppe fichierDemande")]
        [InlineData("StatutReponseECListe", "RepAuthentificationStatutReponseECListe.xml", "idSysteme libelle listeReference fichierSortie")]
        [InlineData("StatutECListe", "DemStatutECListe.xml", "idSysteme libelle listeReference fichierSortie")]
        [InlineData("DemRecuperationECListeStatut", "DemRecuperationECListeStatut.xml", "idSysteme libelle statut param fichierSortie")]
        [InlineData("RecuperationReponseEC", "DemRecuperationReponseEC.xml", "idSysteme libelle identifiantPfecd mode enveloppeReponse reponse signature preuveSignature")]
        public void Ordre_rempli_et_batch_lance(string fonction, string modele, string parametres)
        {
            Commander(fonction, modele, parametres, Temporaire("sortie.xml"));
        }

        [Fact]
        public void AcquittementReceptionDemande_ecrit_OK()
        {
            string sortie = Temporaire("acquittement.txt");
            Commander("AcquittementReceptionDemande", "RepAuthentificationAcquittementRD.xml", "idSysteme libelle identifiantPfecd", sortie);
            Assert.Equal("OK", File.ReadAllText(sortie));
        }

        [Fact]
        public void AcquittementReceptionDemande_ecrit_KO_sans_batch()
        {
            string dossier = Outils.Copier("001_Comedec");
            // Removing OrdreRepAcquittementRD.bat sends the run down its failure path, which must
            // still write KO to fichierSortie.
            File.Delete(Path.Combine(dossier, "ComedecLink-4.0.0", "OrdreRepAcquittementRD.bat"));
            string sortie = Temporaire("acquittement.txt");

            Outils.Lancer(dossier, "Comedec", "Fonction=AcquittementReceptionDemande", "IdInstruction=42", "IdSysteme=7", "fichierSortie=" + sortie);

            Assert.Equal("KO", File.ReadAllText(sortie).Trim());
        }

        [Fact]
        public void EnvoieReponseEC_ecrit_son_message()
        {
            string retour = Temporaire("retour.txt");
            // fichierSortie is empty here, so the function's message is read from the
            // RetourCheminFichier path instead.
            Commander("EnvoieReponseEC", "RepAuthentificationEnvoieReponseEC.xml", "idSysteme libelle identifiantPfecd enveloppeReponse reponse signature", "", retour);
            Assert.Equal("La fonction est terminée, veuillez consulter son status.", File.ReadAllText(retour));
        }

        [Fact]
        public void AcquittementStatut_ecrit_OK_a_cote_de_l_executable()
        {
            // The relative fichierSortie retour.txt resolves against the copied executable's
            // directory, which is where the result is read.
            string dossier = Commander("AcquittementStatut", "DemAcquittementStatut.xml", "idSysteme libelle identifiantPfecd statut param", "retour.txt");
            Assert.Equal("OK", File.ReadAllText(Path.Combine(dossier, "retour.txt")).Trim());
        }
    }
}
