/*
 * Shared helpers that run the built programs as separate processes. Copier clones a project's
 * build output into a new temporary directory, Lancer writes an instruction file elsewhere and
 * runs the copied executable on it, Service starts a local Python script on a free port, and
 * Attendre polls for a file. Racine and Configuration are derived from the test assembly's
 * location, so each project's bin folder must sit under the same root and be built with the same
 * configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Banc commun : chaque test copie le dossier de sortie d'un programme dans un dossier neuf,
    /// écrit son fichier d'instruction et lance l'exécutable copié, comme un utilisateur.
    /// </summary>
    public static class Outils
    {
        static readonly string Base = AppContext.BaseDirectory;
        /// <summary>
        /// Four levels up from the base directory: for example, tests/bin/Debug/net10.0/ climbs to
        /// the folder that holds tests and the project directories.
        /// </summary>
        public static readonly string Racine = Path.GetFullPath(Path.Combine(Base, "..", "..", "..", ".."));
        /// <summary>
        /// Name of the base directory's parent; for .../bin/Debug/net10.0/ this gives Debug.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(Base).Parent.Name;

        public static string Copier(string projet)
        {
            string source = Path.Combine(Racine, projet, "bin", Configuration, "net10.0");
            string cible = Directory.CreateTempSubdirectory("programme").FullName;
            // Directories are created first so that each file copy below finds its target folder,
            // and empty folders are reproduced too.
            foreach (string dossier in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(cible, Path.GetRelativePath(source, dossier)));
            // File.Copy garde les droits d'exécution des fichiers.
            foreach (string fichier in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                File.Copy(fichier, Path.Combine(cible, Path.GetRelativePath(source, fichier)));
            return cible;
        }

        /// <summary>Lance l'exécutable sur un fichier d'instruction écrit hors de son dossier.</summary>
        public static (int Code, string Sortie) Lancer(string dossier, string exe, params string[] lignes)
        {
            // The instruction file gets its own temporary directory outside the program's folder,
            // so it cannot change the directory fingerprint taken in FonctionInconnueTests.
            string instruction = Path.Combine(Directory.CreateTempSubdirectory("instruction").FullName, "instruction.txt");
            File.WriteAllLines(instruction, lignes);
            var info = new ProcessStartInfo(Path.Combine(dossier, exe), instruction) { RedirectStandardOutput = true };
            using var process = Process.Start(info);
            // Output is read to the end before waiting, so a full pipe cannot block the child. A
            // run longer than 60 seconds fails the test.
            string sortie = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), exe + " ne s'est pas terminé");
            return (process.ExitCode, sortie);
        }

        /// <summary>Un service stand-in de stubs/, démarré sur un port libre de 127.0.0.1 ; Dispose l'arrête.</summary>
        public sealed class Service : IDisposable
        {
            public readonly int Port;
            readonly Process process;

            public Service(string script, params string[] arguments)
            {
                // Binding port 0 lets the operating system choose a free port; the listener is
                // stopped so that the Python script can bind that port itself.
                var ecoute = new TcpListener(IPAddress.Loopback, 0);
                ecoute.Start();
                Port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
                ecoute.Stop();
                var info = new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Racine, "stubs", script), Port.ToString() } };
                foreach (string argument in arguments)
                    info.ArgumentList.Add(argument);
                process = Process.Start(info);
                // Connection attempts repeat every 100 ms until the script accepts one. The
                // exception filter lets the 101st failure propagate, so startup waits about ten
                // seconds at most.
                for (int i = 0; ; i++)
                {
                    try { using var essai = new TcpClient(); essai.Connect(IPAddress.Loopback, Port); return; }
                    catch (SocketException) when (i < 100) { Thread.Sleep(100); }
                }
            }

            public void Dispose()
            {
                process.Kill();
                process.Dispose();
            }
        }

        /// <summary>Attend, trente secondes au plus, qu'un fichier existe.</summary>
        public static string Attendre(string fichier)
        {
            for (int i = 0; i < 300 && !File.Exists(fichier); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(fichier), fichier + " absent");
            return fichier;
        }
    }
}
