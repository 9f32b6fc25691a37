/*
 * Checks that an unrecognised Fonction makes each program exit with code 0 and leaves its copied
 * directory unchanged, byte for byte.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Tests
{
    public class FonctionInconnueTests
    {
        /// <summary>
        /// Lists every file and directory path under the folder in sorted order and adds a SHA-256
        /// hex digest after files only. Any added, removed or modified entry therefore changes the
        /// string.
        /// </summary>
        static string Empreinte(string dossier) => string.Join("\n", Directory
            .GetFileSystemEntries(dossier, "*", SearchOption.AllDirectories).Order()
            .Select(f => f + (File.Exists(f) ? " " + System.Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))) : "")));

        // La branche default de chaque Main : rien n'est écrit à côté de l'exécutable.
        [Theory]
        [InlineData("001_Comedec", "Comedec")]
        [InlineData("002_SDFI", "SDFI")]
        public void FonctionInconnue_sort_sans_rien_changer(string projet, string exe)
        {
            string dossier = Outils.Copier(projet);
            string avant = Empreinte(dossier);

            var (code, _) = Outils.Lancer(dossier, exe, "Fonction=Inconnue", "IdInstruction=1");

            Assert.Equal(0, code);
            Assert.Equal(avant, Empreinte(dossier));
        }
    }
}
