/*
 * Tests the Comedec program's GenererPdf and CreerManifeste functions, which work in the copied
 * pdfg-3.6.04 and Mfg-0.0.4 folders. It also tests DemandeVerificationEC, which sends the signed
 * manifest in a ComedecLink order. The CreerManifeste helper places a demande in mfg.in, runs the
 * function and waits for both the signature and the manifest. The last test reuses that same
 * directory with OrdresTests.Commander to check the order.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Les lots pdfg et Mfg, et l'envoi du manifeste signé dans un ordre ComedecLink.</summary>
    public class PdfManifesteTests
    {
        [Fact]
        public void GenererPdf_range_le_pdf_et_sa_signature()
        {
            string dossier = Outils.Copier("001_Comedec");
            string pdfg = Path.Combine(dossier, "pdfg-3.6.04");
            string source = Directory.CreateTempSubdirectory("xml").FullName;
            File.WriteAllText(Path.Combine(source, "acte.xml"), "<acte numero=\"17\" />");
            // A leftover file placed in wso.out lets the final assertion show that the run empties
            // that folder.
            File.WriteAllText(Path.Combine(pdfg, "wso.out", "ancien.tmp"), "reste d'un autre lot");

            Assert.Equal(0, Outils.Lancer(dossier, "Comedec", "Fonction=GenererPdf", "DossierXML=" + source + "/", "NomFichierXML=acte.xml").Code);
            // Un second lot du même acte remplace le premier.
            File.WriteAllText(Path.Combine(source, "acte.xml"), "<acte numero=\"18\" />");
            var (code, _) = Outils.Lancer(dossier, "Comedec", "Fonction=GenererPdf", "DossierXML=" + source + "/", "NomFichierXML=acte.xml");

            Assert.Equal(0, code);
            Assert.Equal(new[] { "acte.pdf", "acte.sig" }, Directory.GetFiles(Path.Combine(pdfg, "in")).Select(Path.GetFileName).Order());
            Assert.True(File.Exists(Path.Combine(pdfg, "pdfg.in", "acte.xml")));
            var documents = XDocument.Load(Path.Combine(pdfg, "config", "config_pdfg_generate_and_sign.xml")).Descendants().Where(e => e.Name.LocalName == "document");
            // The expected crc is the lowercase hex SHA-256 of the second acte.xml; a config left
            // over from the first run, whose content differs, would not match.
            string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(source, "acte.xml")))).ToLowerInvariant();
            Assert.Equal(sha, (string)Assert.Single(documents).Attribute("crc"));
            Assert.Empty(Directory.GetFiles(Path.Combine(pdfg, "wso.out")));
        }

        /// <summary>Lance CreerManifeste (modèle AN) sur une demande posée dans mfg.in et attend le manifeste signé.</summary>
        static string CreerManifeste(string dossier)
        {
            // The demande names acte AN, and the instruction passes TypeTemplate=AN, which the
            // caller checks against template.demande.AN-0.5.txt.
            File.WriteAllText(Path.Combine(dossier, "Mfg-0.0.4", "mfg.in", "demande.xml"), "<demande acte=\"AN\" />");
            var (code, _) = Outils.Lancer(dossier, "Comedec", "Fonction=CreerManifeste", "TypeTemplate=AN", "NomFichierDemande=demande.xml");
            Assert.Equal(0, code);
            // The signature is awaited before the manifest, so a path is returned only once both
            // outputs exist.
            Outils.Attendre(Path.Combine(dossier, "Mfg-0.0.4", "wso.out", "demande_manifeste.sig"));
            return Outils.Attendre(Path.Combine(dossier, "Mfg-0.0.4", "mfg.output", "demande_manifeste.txt"));
        }

        [Fact]
        public void CreerManifeste_part_du_modele_AN()
        {
            string dossier = Outils.Copier("001_Comedec");
            string mfgIn = Path.Combine(dossier, "Mfg-0.0.4", "mfg.in");

            string manifeste = CreerManifeste(dossier);

            string modele = Path.Combine(mfgIn, "template.demande.AN-0.5.txt");
            // The manifest must begin with the template's full text. The config's documents list
            // must hold the template and then the demande, compared as full paths in that order.
            Assert.StartsWith(File.ReadAllText(modele), File.ReadAllText(manifeste));
            var chemins = XDocument.Load(Path.Combine(dossier, "Mfg-0.0.4", "config", "config_mfg_generate_and_sign.xml"))
                .Descendants("documents").Single().Elements().Select(e => Path.GetFullPath(e.Value));
            Assert.Equal(new[] { modele, Path.Combine(mfgIn, "demande.xml") }, chemins);
        }

        [Fact]
        public void DemandeVerificationEC_envoie_le_manifeste_signe()
        {
            string dossier = Outils.Copier("001_Comedec");
            CreerManifeste(dossier);

            OrdresTests.Commander("DemandeVerificationEC", "DemAutentificationDemandeVerifEC.xml",
                "idSysteme enveloppeDemande demande signatureManifest manifest", "", dossier: dossier);

            string entree = Path.Combine(dossier, "ComedecLink-4.0.0", "in");
            // After sending, the manifest and its signature must be in ComedecLink's in folder and
            // Mfg's wso.out must be empty, so the signature is moved rather than left behind.
            Assert.True(File.Exists(Path.Combine(entree, "demande_manifeste.txt")));
            Assert.True(File.Exists(Path.Combine(entree, "demande_manifeste.sig")));
            Assert.Empty(Directory.GetFiles(Path.Combine(dossier, "Mfg-0.0.4", "wso.out")));
        }
    }
}
