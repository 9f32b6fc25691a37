/*
 * Runs the copied Comedec program's RecuperationListeCommune function against a local Python
 * communes service that each call starts. It then checks either the XML written to fichierSortie
 * or the program's console output. Demander puts the fixed instruction lines first and the test's
 * own lines after them, and returns the output together with the output file path.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>RecuperationListeCommune, pointée par UrlCommunes sur le stand-in du service des communes.</summary>
    public class CommunesTests
    {
        static (string Sortie, string Fichier) Demander(params string[] lignes)
        {
            using var service = new Outils.Service("communes/communes.py");
            // Each call gets a new temporary directory, so the File.Exists check in the second
            // test can only see a file written by that run.
            string fichier = Path.Combine(Directory.CreateTempSubdirectory("communes").FullName, "communes.xml");
            var (_, sortie) = Outils.Lancer(Outils.Copier("001_Comedec"), "Comedec", [
                "Fonction=RecuperationListeCommune", "IdSysteme=4", "Demandeur=Mairie", "fichierSortie=" + fichier,
                "UrlCommunes=http://127.0.0.1:" + service.Port + "/services/wscommunes", .. lignes]);
            return (sortie, fichier);
        }

        [Fact]
        public void Commune_abonnee_enregistree_dans_fichierSortie()
        {
            var (_, fichier) = Demander("Departement=13", "Commune=13004");

            var reponse = XDocument.Load(fichier);
            Assert.Equal("true", (string)reponse.Descendants("commune_abonnee").Single());
            Assert.Equal("Arles", (string)reponse.Descendants("commune").Single(c => (string)c.Attribute("code") == "13004"));
        }

        [Fact]
        public void Sans_departement_WebException_et_pas_de_fichier()
        {
            var (sortie, fichier) = Demander("Commune=13004");

            Assert.Contains("WebException Raised", sortie);
            Assert.False(File.Exists(fichier));
        }
    }
}
