using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Xml;

namespace SDFI
{
    /// <summary>
    /// One operation per run. The "Fonction" entry of the settings file chooses it, and each
    /// operation builds its own HttpClient with basic authentication.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// args[0] must be the path of the key=value settings file. There is no default, and other
        /// arguments are ignored.
        /// </summary>
        private static void Main(string[] args)
        {
            //Variable pour stocker les paramètres du fichier de conf.
            string[] cleValeur;
            //Variable pour stocker les élements de conf.
            string LogSDFI = "";
            // Every setting starts empty. A key missing from the file leaves its value as the
            // empty string, not null.
            string PassSDFI = "";
            string UrlSDFI = "";
            string NomFichierExport = "";
            string CheminFichierAExport = "";
            string Fonction = "";
            string CheminXmlRetour = "";
            string IdentifiantFichier = "";

            //A récupérer dans le fichier de conf
            //Lecture du fichier de conf
            foreach (var line in File.ReadAllLines(args[0]))
            {
                //Séparation des arguments en "Clést/Valeur"
                cleValeur = line.Split(new[] { '=' }, 2);
                //Alimentation des variables par les éléments du fichier de conf
                switch (cleValeur[0])
                {
                    // Keys match exactly and are case-sensitive. Unknown keys are ignored. If a
                    // key appears twice, the last one wins. A value may itself contain "=",
                    // because only the first "=" splits the line.
                    case "LogSDFI":
                        LogSDFI = cleValeur[1];
                        break;
                    case "PassSDFI":
                        PassSDFI = cleValeur[1];
                        break;
                    case "UrlSDFI":
                        UrlSDFI = cleValeur[1];
                        break;
                    case "CheminFichierAExport":
                        CheminFichierAExport = cleValeur[1];
                        break;
                    case "Fonction":
                        Fonction = cleValeur[1];
                        break;
                    case "NomFichierExport":
                        NomFichierExport = cleValeur[1];
                        break;
                    case "CheminXmlRetour":
                        CheminXmlRetour = cleValeur[1];
                        break;
                    case "IdentifiantFichier":
                        IdentifiantFichier = cleValeur[1];
                        break;
                }
            }
            //Vérification de l'opération à réaliser
            switch (Fonction)
            {
                // If "Fonction" is missing or has an unknown value, no case matches and the
                // program ends without any request or message.
                case "Depot":
                    //Action dépot
                    DepotSDFI(LogSDFI, PassSDFI, UrlSDFI, NomFichierExport, CheminFichierAExport, CheminXmlRetour);
                    break;
                case "Telechargement":
                    //Action téléchargement
                    TelechargementSDFI(LogSDFI, PassSDFI, UrlSDFI, IdentifiantFichier, CheminXmlRetour);
                    break;
                case "JournalDepot":
                    //Action Journal de dépot
                    ListeDepotSDFI(LogSDFI, PassSDFI, UrlSDFI, CheminXmlRetour);
                    break;
                case "JournalRetrait":
                    //Action Journal de retrait
                    ListeRetraitSDFI(LogSDFI, PassSDFI, UrlSDFI, CheminXmlRetour);
                    break;
                case "ListeFichier":
                    //Action de liste de fichier
                    ListeFichierSDFI(LogSDFI, PassSDFI, UrlSDFI, CheminXmlRetour);
                    break;
            }
        }

        /// <summary>
        /// Fonction de dépôt de fichier
        /// </summary>
        /// <param name="LogSDFI">Variable identifiant SDFI</param>
        /// <param name="PassSDFI">Variable Mot de passe SDFI</param>
        /// <param name="UrlSDFI">Variable URL SDFI</param>
        /// <param name="NomFichierExport">Variable nom du fichier à déposer</param>
        /// <param name="CheminFichierAExport">Variable chemin du fichier à déposer</param>
        /// <param name="CheminXmlRetour">Variable chemin du fichier XML de retour</param>
        private static void DepotSDFI(string LogSDFI, string PassSDFI, string UrlSDFI, string NomFichierExport, string CheminFichierAExport, string CheminXmlRetour)
        {
            //Elements de dépot
            // The file is decoded as text and then re-encoded as UTF-8 without a byte order mark.
            // A UTF-16 source file is therefore sent as UTF-8, not byte for byte.
            string readText = File.ReadAllText(CheminFichierAExport);
            //Spécification encodage du fichier UTF-8
            byte[] dataBytes = Encoding.UTF8.GetBytes(readText);
            //Spécification encoding de l'authenfication en UTF-8
            HttpClient client = new HttpClient();
            // The credentials are sent as "login:password" in Base64. For "a:b" the header is
            // "Basic YTpi". Accented logins or passwords are encoded in UTF-8.
            var byteArray = Encoding.UTF8.GetBytes(LogSDFI + ":" + PassSDFI);
            //Construction du Basic Auth.
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
            //Spécification de l'URL de l'applciation
            client.BaseAddress = new Uri(UrlSDFI);
            //Spécification du type de rendu et de retour
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml"));
            //Spécification du type de fichier à déposer.
            HttpContent fileContent = new ByteArrayContent(dataBytes);
            //Création de l'objet content
            MultipartFormDataContent content = new MultipartFormDataContent();
            //Ajout dans l'objet content du fichier avec l'argument filename (indispensable), le fichier sous encodage spécifié
            //et le nom du fichier renseigné dans le fichier de conf.
            content.Add(fileContent, "filename", NomFichierExport);
            //Execution de la requête POST
            string response = client.PostAsync("fichiers?", content).Result.Content.ReadAsStringAsync().Result;
            // LoadXml throws if the reply is not well-formed XML, for example an HTML error page,
            // and then no reply file is written. Even HTTP error statuses are saved whenever their
            // body is XML.
            XmlDocument xmed = new XmlDocument();
            xmed.LoadXml(response);
            //Récupération du retour dans un fichier.
            xmed.Save(CheminXmlRetour+"/"+"RetourDepot.xml");
        }

        /// <summary>
        /// Fonction de téléchargement de fichier
        /// </summary>
        /// <param name="LogSDFI">Variable identifiant SDFI</param>
        /// <param name="PassSDFI">Variable Mot de passe SDFI</param>
        /// <param name="UrlSDFI">Variable URL SDFI</param>
        /// <param name="IdentifiantFichier">Variable identifiant du fichier à télécharger</param>
        /// <param name="CheminXmlRetour">Variable chemin du dossier où le fichier est enregistré</param>
        private static void TelechargementSDFI(string LogSDFI, string PassSDFI, string UrlSDFI, string IdentifiantFichier, string CheminXmlRetour)
        {
            //Spécification encoding de l'authenfication en UTF-8
            HttpClient client = new HttpClient();
            // Same credential encoding as the upload. Here the Accept header asks for
            // "application/octet-stream" instead of XML.
            var byteArray = Encoding.UTF8.GetBytes(LogSDFI + ":" + PassSDFI);
            //Construction du Basic Auth.
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
            //Spécification de l'URL de l'applciation
            client.BaseAddress = new Uri(UrlSDFI);
            //Spécification du type de rendu et de retour
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/octet-stream"));
            //Execution de la requête
            HttpContent response = client.GetAsync("fichier/" + IdentifiantFichier).Result.EnsureSuccessStatusCode().Content;
            //Enregistrement du fichier téléchargé
            File.WriteAllBytes(CheminXmlRetour + "/" + IdentifiantFichier, response.ReadAsByteArrayAsync().Result);
        }

        /// <summary>
        /// Fonction journal des dépôts
        /// </summary>
        /// <param name="LogSDFI">Variable identifiant SDFI</param>
        /// <param name="PassSDFI">Variable Mot de passe SDFI</param>
        /// <param name="UrlSDFI">Variable URL SDFI</param>
        /// <param name="CheminXmlRetour">Variable chemin du fichier de retour</param>
        private static void ListeDepotSDFI(string LogSDFI, string PassSDFI, string UrlSDFI, string CheminXmlRetour)
        {
            //Spécification encoding de l'authenfication en UTF-8
            HttpClient client = new HttpClient();
            // Same credential encoding as the upload. The query "sens=depot" selects the deposit
            // list.
            var byteArray = Encoding.UTF8.GetBytes(LogSDFI + ":" + PassSDFI);
            //Construction du Basic Auth.
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
            //Spécification de l'URL de l'applciation
            client.BaseAddress = new Uri(UrlSDFI);
            //Spécification du type de rendu et de retour
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml"));
            //Execution de la requête
            string response = client.GetAsync("fichiers?sens=depot").Result.Content.ReadAsStringAsync().Result;
            // A non-XML reply makes LoadXml throw before anything is saved.
            XmlDocument xmed = new XmlDocument();
            xmed.LoadXml(response);
            // These list operations join paths with "/", as the upload does. An empty
            // CheminXmlRetour gives "/RetourListeDepot.xml", which is the root of the current drive.
            xmed.Save((CheminXmlRetour ?? "")+"/"+"RetourListeDepot.xml");
        }

        /// <summary>
        /// Fonction journal des retraits
        /// </summary>
        /// <param name="LogSDFI">Variable identifiant SDFI</param>
        /// <param name="PassSDFI">Variable Mot de passe SDFI</param>
        /// <param name="UrlSDFI">Variable URL SDFI</param>
        /// <param name="CheminXmlRetour">Variable chemin du fichier de retour</param>
        private static void ListeRetraitSDFI(string LogSDFI, string PassSDFI, string UrlSDFI, string CheminXmlRetour)
        {
            //Spécification encoding de l'authenfication en UTF-8
            HttpClient client = new HttpClient();
            // Same credential encoding as the upload. The query "sens=retrait" selects the
            // withdrawal list.
            var byteArray = Encoding.UTF8.GetBytes(LogSDFI + ":" + PassSDFI);
            //Construction du Basic Auth.
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
            //Spécification de l'URL de l'applciation
            client.BaseAddress = new Uri(UrlSDFI);
            //Spécification du type de rendu et de retour
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml"));
            //Execution de la requête
            string response = client.GetAsync("fichiers?sens=retrait").Result.Content.ReadAsStringAsync().Result;
            XmlDocument xmed = new XmlDocument();
            xmed.LoadXml(response);
            // The fixed file name overwrites the previous withdrawal list saved in the same
            // folder.
            xmed.Save((CheminXmlRetour ?? "") + "/" + "RetourListeRetrait.xml");
        }
        /// <summary>
        /// Fonction sur les fichiers
        /// </summary>
        /// <param name="LogSDFI">Variable identifiant SDFI</param>
        /// <param name="PassSDFI">Variable Mot de passe SDFI</param>
        /// <param name="UrlSDFI">Variable URL SDFI</param>
        /// <param name="CheminXmlRetour">Variable chemin du fichier de retour</param>
        private static void ListeFichierSDFI(string LogSDFI, string PassSDFI, string UrlSDFI, string CheminXmlRetour)
        {
            //Spécification encoding de l'authenfication en UTF-8
            HttpClient client = new HttpClient();
            // Same credential encoding as the upload. The query "liste&version=2" asks for the
            // file list.
            var byteArray = Encoding.UTF8.GetBytes(LogSDFI + ":" + PassSDFI);
            //Construction du Basic Auth.
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
            //Spécification de l'URL de l'applciation
            client.BaseAddress = new Uri(UrlSDFI);
            //Spécification du type de rendu et de retour
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml"));
            //Execution de la requête
            string response = client.GetAsync("fichiers?liste&version=2").Result.Content.ReadAsStringAsync().Result;
            XmlDocument xmed = new XmlDocument();
            xmed.LoadXml(response);
            // The fixed file name overwrites the previous file list saved in the same folder.
            xmed.Save((CheminXmlRetour ?? "") + "/" + "RetourListeFichier.xml");
        }

    }
}
