/*
 * Reads a key=value parameter file named by the first command-line argument and runs the single
 * operation named by its Fonction key. The municipality query posts a SOAP envelope itself and
 * saves the XML reply. Eleven other operations share one pattern: load an XML order template from
 * the tool folder beside the executable, write the instruction id and the needed values into
 * matching Parameter elements, save the template over itself, and launch a companion batch file.
 * The PDF and manifest operations rewrite a generator's config file and run its batch; the
 * verification request then collects the manifest generator's outputs, so manifest creation has to
 * run before it. Apart from these files on disk, no state is shared between runs.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Comedec
{
    /// <summary>
    /// Holds only static members, and each run of the program handles exactly one Fonction value.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// args[0] must name the parameter file. Without an argument, indexing args throws before
        /// anything is read.
        /// </summary>
        static void Main(string[] args)
        {

            // Lecture du fichier d'entrée, passage en param. en 1er arg.
            string[] lignesFichier = System.IO.File.ReadAllLines(args[0]);

            // Holds the current line split on '='. Only element 0 (the key) and element 1 (the
            // value) are read, so the line "Param=a=b" keeps "a". A line without '=' is harmless
            // unless its whole text equals a key that reads element 1.
            string[] valeur;
            string tripletCodeInsee = "";
            string tripletDemandeur = "";
            string tripletCommune = "";
            string tripletLibelle = "";
            string urlCommunes = "";
            // Filled from the RetourCheminFichier key and passed only to the reply-sending
            // operation, as the file it writes its completion message to.
            string ficherRetour = "";
            string fonction = "";
            // Nullable, so a missing key stays null. The dispatch below casts with (int), which
            // throws InvalidOperationException for every operation that needs the value when the
            // key was absent.
            int? IdInstruction = null;
            int? idSysteme = null;
            // Defaults to 0 when the key is absent, unlike the two nullable ids, so the operations
            // that take it still run and write "0" into their templates.
            int identifiantPfecd = 0;
            // Output path shared by several operations. Some write it directly, and others only
            // copy the path into their order template.
            string fichierSortie = "";
            string statut = "";
            string param = "";
            // Envelope file name, used by the single-record retrieval and by the verification
            // request.
            string fichierEnveloppe = "";
            // Request file name, used by the single-record retrieval, the manifest generator
            // config and the verification request.
            string fichierDemande = "";

            // Envoeie fonction
            string enveloppeReponse = "";
            string reponsePDF = "";
            string signature = "";

            //Demande Verif
            string TypeTemplate = "";
            string DossierXML = "";
            string NomFichierXML = "";
            string Manifeste = "";

            //statut
            string listeIdentifiant = "";
            string mode = "";
            string preuveSignature = "";

            // Keys match exactly and case-sensitively, so "fichierSortie", "mode" and
            // "preuveSignature" need their lower-case first letter. When a key repeats, the last
            // line wins. Unknown keys fall through the switch and are ignored.
            foreach (string ligne in lignesFichier)
            {
                // For example, "IdSysteme=42" gives ["IdSysteme", "42"], and the case below turns
                // it into 42.
                valeur = ligne.Split(new char[] { '=' });

                switch (valeur[0])
                {
                    case "Fonction":
                        fonction = valeur[1];
                        break;
                    case "IdInstruction":
                        // Convert.ToInt32 throws FormatException on text such as "" or "12a",
                        // which ends the run before any operation is dispatched.
                        IdInstruction = Convert.ToInt32(valeur[1]);
                        break;
                    case "IdSysteme":
                        idSysteme = Convert.ToInt32(valeur[1]);
                        break;
                    case "Demandeur":
                        tripletDemandeur = valeur[1];
                        break;
                    case "Departement":
                        tripletCodeInsee = valeur[1];
                        break;
                    case "Commune":
                        tripletCommune = valeur[1];
                        break;
                    case "Libelle":
                        tripletLibelle = valeur[1];
                        break;
                    case "UrlCommunes":
                        urlCommunes = valeur[1];
                        break;
                    case "IdentifiantPfecd":
                        identifiantPfecd = Convert.ToInt32(valeur[1]);
                        break;
                    case "fichierSortie":
                        fichierSortie = valeur[1];
                        break;
                    case "Statut":
                        statut = valeur[1];
                        break;
                    case "Param":
                        param = valeur[1];
                        break;                    
                    // Recognised but ignored: the value is not stored anywhere.
                    case "NomFichierReponse":
                        break;
                    case "DossierXML":
                        DossierXML = valeur[1];
                        break;
                    case "NomFichierXML":
                        NomFichierXML = valeur[1];
                        break;
                    case "NomFichierEnveloppeDemande":
                        fichierEnveloppe = valeur[1];
                        break;
                    case "NomFichierDemande":
                        fichierDemande = valeur[1];
                        break;
                    case "NomEnveloppeReponse":
                        enveloppeReponse = valeur[1];
                        break;
                    case "NomReponsePDF":
                        reponsePDF = valeur[1];
                        break;
                    case "Signature":
                        signature = valeur[1];
                        break;
                    // Recognised and ignored like NomFichierReponse.
                    case "Crc":
                        break;
                    case "ListeIdentifiant":
                        listeIdentifiant = valeur[1];
                        break;
                    case "Manifeste":
                        Manifeste = valeur[1];
                        break;
                    // Recognised and ignored; the verification request takes the signature file
                    // name from the generator output instead.
                    case "SignatureManifeste":
                        break;
                    case "TypeTemplate":
                        TypeTemplate = valeur[1];
                        break;
                    case "mode":
                        mode = valeur[1];
                        break;
                    case "preuveSignature":
                        preuveSignature = valeur[1];
                        break;
                    case "RetourCheminFichier":
                        ficherRetour = valeur[1];
                        break;
                }
            }


            // Exactly one operation runs per invocation. An unrecognised or missing Fonction
            // reaches the default branch, and the program exits without writing anything.
            switch (fonction)
            {
                case "RecuperationListeCommune":

                    // Needs IdSysteme present in the input, otherwise the cast throws.
                    // IdInstruction is not used by this operation.
                    FonctionRecuperationListeCommune(tripletDemandeur, (int)idSysteme, tripletCodeInsee, tripletCommune, fichierSortie, urlCommunes);

                    break;

                case "RecuperationECListe":

                    FonctionRecuperationECListe((int)IdInstruction, (int)idSysteme, tripletLibelle, fichierSortie);

                    break;

                case "RecuperationECListeStatut":

                    FonctionRecuperationECListeStatut((int)IdInstruction, (int)idSysteme, tripletLibelle, statut, fichierSortie, param);

                    break;

                case "RecuperationEC":

                    FonctionRecuperationEC((int)IdInstruction, (int)idSysteme, tripletLibelle, identifiantPfecd, fichierEnveloppe, fichierDemande);

                    break;

                case "AcquittementReceptionDemande":

                    FonctionAcquittementReceptionDemande((int)IdInstruction, (int)idSysteme, tripletLibelle, identifiantPfecd, fichierSortie);

                    break;

                case "GenererPdf":

                    // Wait blocks Main until the PDF batch has exited and its outputs are sorted.
                    // Without it, Main would return while the await is still pending and the
                    // process would end.
                    FonctionCreationPdfSignature(NomFichierXML, DossierXML).Wait();
                    break;

                case "EnvoieReponseEC":

                    // The return file ficherRetour comes from RetourCheminFichier and is written
                    // right after the batch starts, not when the batch finishes.
                    FonctionEnvoieReponseEC((int)IdInstruction , (int)idSysteme, tripletLibelle, identifiantPfecd, enveloppeReponse, reponsePDF, signature, ficherRetour);
                    break;

                case "StatutReponseECListe":

                    FonctionStatutReponseECListe((int)IdInstruction, (int)idSysteme, tripletLibelle, listeIdentifiant, fichierSortie);
                    break;

                case "CreerManifeste":

                    // Only TypeTemplate and fichierDemande are used. The call returns to Main as
                    // soon as the generator batch has been started.
                    FonctionCreerManifeste(TypeTemplate, fichierDemande);
                    break;

                case "DemandeVerificationEC":

                    // Expects the manifest generator's output to be present already, since this
                    // operation moves that output into the tool's in folder before filling its
                    // template.
                    FonctionDemandeVerificationEC((int)IdInstruction, (int)idSysteme, tripletLibelle, Manifeste, fichierEnveloppe, fichierDemande, fichierSortie);
                    break;

                case "StatutECListe":

                    FonctionStatutECListe((int)IdInstruction, (int)idSysteme, tripletLibelle, listeIdentifiant, fichierSortie);
                    break;

                case "DemRecuperationECListeStatut":

                    FonctionDemRecuperationECListeStatut((int)IdInstruction, (int)idSysteme, tripletLibelle, statut, fichierSortie, param);
                    break;

                case "RecuperationReponseEC":

                    // The RecuperationReponseEC key runs the reply-retrieval method, which uses
                    // mode, preuveSignature and the three reply file names.
                    FonctionDemRecuperationReponseEC((int)IdInstruction, (int)idSysteme, tripletLibelle, identifiantPfecd, mode, enveloppeReponse, reponsePDF, signature, preuveSignature);
                    break;

                case "AcquittementStatut":

                    // Besides filling its template, this operation may create fichierSortie
                    // relative to the executable folder.
                    FonctionAcquittementStatut((int)IdInstruction, (int)idSysteme, tripletLibelle, identifiantPfecd, statut, param, fichierSortie);
                    break;
                // Reached for any Fonction value not listed above, including the empty default
                // when the key is missing.
                default:
                    break;
            }
        }

        #region Param des fonctions principales

        /// <summary>
        /// Writes the whole envelope as the request body. StreamWriter's default UTF-8 encoding
        /// matches the charset declared in ContentType. Closing the writer closes the request
        /// stream, which has to happen before GetResponse sends the request.
        /// </summary>
        private static void InsertSoapEnvelopeIntoWebRequest(string xml, HttpWebRequest webRequest)
        {
            using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
            {
                // The xml string is sent as is, with no escaping or validation, so the caller must
                // pass a well-formed envelope.
                streamWriter.Write(xml);
                streamWriter.Flush();
                streamWriter.Close();
            }
        }

        #endregion

        #region Fonctions de l'AllerSimple

        /// <summary>
        /// Sends one SOAP request for the subscribed-municipality query and saves the XML answer to
        /// ficherRetour. The caller's values are concatenated into the envelope as raw text, so any
        /// '&lt;' or '&amp;' in them must already be escaped, or the envelope becomes malformed.
        /// The request goes to UrlCommunes, or to the public service when it is empty.
        /// </summary>
        private static void FonctionRecuperationListeCommune(string Demandeur,int IdSysteme,string Departement, string Commune, string ficherRetour, string UrlCommunes)
        {
            //Première étape : déclarer l'objet HTTPWebRequest
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(UrlCommunes != "" ? UrlCommunes : "https://www.etatcivil-communes.ants.gouv.fr/services/wscommunes");
            //Deuxième étape : spécifier les différents paramètres de la requête (verbe HTTP via le paramètre Method, type de contenu via le paramètre ContentType, etc)

            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8"; //enveloppe SOAP 1.1
            request.MediaType = "text/xml"; //enveloppe SOAP 1.1


            //Troisième étape: écrire dans le flux d'entrée les données à envoyer au serveur
            InsertSoapEnvelopeIntoWebRequest("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:com=\"http://communes.ws.pfr.comedec.atos.net/\"><soapenv:Header/><soapenv:Body><com:requete_commune_abonnee><demandeur>" + Demandeur + "</demandeur><identifiant_systeme>"+ IdSysteme + "</identifiant_systeme><departement>" + Departement + "</departement><commune>" + Commune + "</commune></com:requete_commune_abonnee></soapenv:Body></soapenv:Envelope>", request);



            // The body was written above, outside this try, so a connection failure raised while
            // writing it reaches Main uncaught.
            try
            {
                // A 4xx or 5xx status makes GetResponse throw WebException, so only successful
                // responses reach the lines below. The catch blocks print the status or the
                // exception's message.
                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                
                // A 2xx status other than 200 skips this message, but its body is still read and
                // saved below.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Console.WriteLine(
                        "\r\nResponse Status Code is OK and StatusDescription is: {0}",
                        response.StatusDescription);
                }

                Stream receiveStream = response.GetResponseStream();
                using StreamReader readStream = new StreamReader(receiveStream);
                // Reads the whole body as text. StreamReader honours a byte-order mark and
                // otherwise assumes UTF-8.
                var res = readStream.ReadToEnd();
                XmlDocument doc = new XmlDocument();
                // Parsing before saving means a non-XML body raises XmlException. The general
                // catch below reports it, and ficherRetour is then neither written nor replaced.
                doc.LoadXml(res);
                // Save re-serialises the parsed document, so the file holds a normalised copy of
                // the reply and overwrites any existing file of that name.
                doc.Save(ficherRetour);
                response.Close();


            }
            catch (WebException e)
            {
                // e.Status is an enum value such as ProtocolError or NameResolutionFailure, so the
                // server's error body is not shown.
                Console.WriteLine(
                    "\r\nWebException Raised. The following error occured : {0}",
                    e.Status);
            }
            catch (Exception e)
            {
                Console.WriteLine(
                    "\nThe following Exception was raised : {0}", e.Message);
            }
        }       

        #endregion

        #region Traitement des FonctionRecuperationECListe

        /// <summary>
        /// Fills the list-retrieval order template with the instruction id, idSysteme, libelle and
        /// fichierSortie, saves it over itself and launches its batch. The method returns as soon
        /// as the batch is started, without waiting for it.
        /// </summary>
        private static void FonctionRecuperationECListe(int IdInstruction, int IdSysteme, string libelle, string fichierSortie)
        {
            //Début code stable
            var xmlDocument = new XmlDocument();
            // Every path is built from the directory of the running process's main module rather
            // than the working directory, so the tool folders must sit beside that executable.
            string dossierExecutable = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            // The doubled separators still resolve to the same file as the Save below. The
            // template is therefore overwritten in place, and the next run starts from the values
            // written here.
            xmlDocument.Load(dossierExecutable + "/ComedecLink-4.0.0/" +  "/in//RepAuthentificationRecupECListe.xml");
            var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            // The prefix "as" exists only for these queries. It just has to map to the namespace
            // URI the template's elements use, whatever prefix the file itself declares.
            nsmgr.AddNamespace("as", "http://xml.ants.interieur.gouv.fr/schema");
            // The template must have an Orders root with an Id child in this namespace. Otherwise
            // SelectSingleNode returns null and the next line throws NullReferenceException.
            var idEditor = xmlDocument.SelectSingleNode("as:Orders/as:Id", nsmgr);
            idEditor.InnerText = IdInstruction.ToString();

            // Each Parameter is expected to hold a name child and to end with its value child. The
            // loop below matches on the name and rewrites the last child.
            XmlNodeList nodemethodes = xmlDocument.SelectNodes("as:Orders/as:Instructions/as:Instruction/as:Method/as:Parameters/as:Parameter", nsmgr);

            //Début section traitement boucle pour récuperer les valeurs d'un noeud

            if (nodemethodes != null)
            {
                foreach (XmlNode nodemethode in nodemethodes)
                {
                    // Walks a Parameter's children until one's text equals a known name, writes
                    // the value into that Parameter's LastChild and stops. Matching the name
                    // rather than the old value means an already filled template still has every
                    // slot found on the next run.
                    foreach (XmlNode nodeParametre in nodemethode.ChildNodes)
                    {
                        if (nodeParametre.InnerText == "idSysteme")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            // The InnerXml assignment after this replaces what InnerText set,
                            // parsing the value as markup. "42" becomes a text child, while a
                            // value containing '<' or a bare '&' throws XmlException.
                            lastNode.InnerText = IdSysteme.ToString();
                            lastNode.InnerXml = IdSysteme.ToString();
                            // Break leaves only the inner loop, so the outer loop continues with
                            // the next Parameter.
                            break;
                        }

                        // Comparison is exact and case-sensitive, so a template name written as
                        // "Libelle" would leave this slot untouched.
                        if (nodeParametre.InnerText == "libelle")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = libelle;
                            lastNode.InnerXml = libelle;
                            break;
                        }

                        // The path goes in as markup text. Backslashes and spaces pass unchanged,
                        // but an '&' in a folder name would make the InnerXml assignment fail.
                        if (nodeParametre.InnerText == "fichierSortie")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = fichierSortie;
                            lastNode.InnerXml = fichierSortie;
                            break;
                        }
                    }
                }

                //Fin section traitement boucle pour récuperer les valeurs d'un noeud

                xmlDocument.Save(dossierExecutable + "/ComedecLink-4.0.0/" + "in/RepAuthentificationRecupECListe.xml");

                //Execution du fichier batch
                Process.Start(dossierExecutable + "/ComedecLink-4.0.0/" + "OrdreRepRecupECListe.bat");
                //Fin code stable
            }

        }

        #endregion

        #region Traitement des FonctionRecuperationECListeStatut


        /// <summary>
        /// Fills idSysteme, libelle, statut, fichierSortie and param into the status-filtered list
        /// template, saves it in place and starts the matching batch without waiting for it.
        /// </summary>
        private static void FonctionRecuperationECListeStatut(int IdInstruction, int IdSysteme, string libelle, string statut, string fichierSortie, string param)
        {
            //Début code stable
            var xmlDocument = new XmlDocument();

            string dossierExecutable = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // Extra separators aside, this is the same file that the Save at the end overwrites.
            xmlDocument.Load(dossierExecutable + "/ComedecLink-4.0.0/" + "/in//RepAuthentificationRecupECListeStatut.xml");
            var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("as", "http://xml.ants.interieur.gouv.fr/schema");
            // The previous Id text is replaced, so each run carries only the IdInstruction from
            // its input file, for example "7" for IdInstruction=7.
            var idEditor = xmlDocument.SelectSingleNode("as:Orders/as:Id", nsmgr);
            idEditor.InnerText = IdInstruction.ToString();

            XmlNodeList nodemethodes = xmlDocument.SelectNodes("as:Orders/as:Instructions/as:Instruction/as:Method/as:Parameters/as:Parameter", nsmgr);

            //Début section traitement boucle pour récuperer les valeurs d'un noeud

            if (nodemethodes != null)
            {
                foreach (XmlNode nodemethode in nodemethodes)
                {
                    foreach (XmlNode nodeParametre in nodemethode.ChildNodes)
                    {
                        // A Parameter whose name matches none of the five checks keeps whatever
                        // value the template already had.
                        if (nodeParametre.InnerText == "idSysteme")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = IdSysteme.ToString();
                            lastNode.InnerXml = IdSysteme.ToString();
                            break;
                        }

                        if (nodeParametre.InnerText == "libelle")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = libelle;
                            lastNode.InnerXml = libelle;
                            break;
                        }
                        // statut is passed through verbatim. Nothing here checks it against a set
                        // of allowed values.
                        if (nodeParametre.InnerText == "statut")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = statut;
                            lastNode.InnerXml = statut;
                            break;
                        }
                        if (nodeParametre.InnerText == "fichierSortie")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = fichierSortie;
                            lastNode.InnerXml = fichierSortie;
                            break;
                        }
                        // param holds only the text between the first and second '=' of its input
                        // line, and the InnerXml assignment parses it as XML content.
                        if (nodeParametre.InnerText == "param")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = param;
                            lastNode.InnerXml = param;
                            break;
                        }


                    }
                }
            }
            //Fin section traitement boucle pour récuperer les valeurs d'un noeud

            //Enregistrement du fichier XML
            xmlDocument.Save(dossierExecutable + "/ComedecLink-4.0.0/" + "in/RepAuthentificationRecupECListeStatut.xml");

            //Execution du fichier batch
            Process.Start(dossierExecutable + "/ComedecLink-4.0.0/" + "OrdreRepRecupECListeStatut.bat");
            //Fin code stable
        }
        #endregion

        #region Traitement des FonctionRecuperationEC
        /// <summary>
        /// Fills the single-record retrieval template with identifiantPfecd and the envelope and
        /// request file names, then launches its batch. identifiantPfecd is 0 when the input file
        /// lacked it.
        /// </summary>
        private static void FonctionRecuperationEC(int IdInstruction, int IdSysteme, string libelle, int identifiantPfecd,string fichierEnveloppe,string fichierDemande)
        {
            //Début code stable
            var xmlDocument = new XmlDocument();
            string dossierExecutable = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            // Loads the template from the in folder; the Save below writes to the same path, so
            // the filled values replace the template's previous ones.
            xmlDocument.Load(dossierExecutable + "/ComedecLink-4.0.0/" + "/in//RepAuthentificationRecupEC.xml");
            var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("as", "http://xml.ants.interieur.gouv.fr/schema");
            var idEditor = xmlDocument.SelectSingleNode("as:Orders/as:Id", nsmgr);
            idEditor.InnerText = IdInstruction.ToString();

            // Only Parameter elements at exactly this depth under Orders are visited; parameters
            // placed elsewhere are not filled.
            XmlNodeList nodemethodes = xmlDocument.SelectNodes("as:Orders/as:Instructions/as:Instruction/as:Method/as:Parameters/as:Parameter", nsmgr);

            //Début section traitement boucle pour récuperer les valeurs d'un noeud

            if (nodemethodes != null)
            {
                foreach (XmlNode nodemethode in nodemethodes)
                {
                    foreach (XmlNode nodeParametre in nodemethode.ChildNodes)
                    {
                        if (nodeParametre.InnerText == "idSysteme")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = IdSysteme.ToString();
                            lastNode.InnerXml = IdSysteme.ToString();
                            break;
                        }

                        if (nodeParametre.InnerText == "libelle")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = libelle;
                            lastNode.InnerXml = libelle;
                            break;
                        }
                        // An int renders as plain digits, such as "12345", or with a leading '-'
                        // when negative, which is also valid as markup.
                        if (nodeParametre.InnerText == "identifiantPfecd")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = identifiantPfecd.ToString() ;
                            lastNode.InnerXml = identifiantPfecd.ToString();
                            break;
                        }
                        // Only the file names are written here. fichierEnveloppe and
                        // fichierDemande are used as given, with no check that the files exist.
                        if (nodeParametre.InnerText == "fichierEnveloppe")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = fichierEnveloppe;
                            lastNode.InnerXml = fichierEnveloppe;
                            break;
                        }
                        // The last of the five checks. Slots named otherwise, if the template has
                        // any, keep their stored values.
                        if (nodeParametre.InnerText == "fichierDemande")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = fichierDemande;
                            lastNode.InnerXml = fichierDemande;
                            break;
                        }
                    }
                }
            }
            //Fin section traitement boucle pour récuperer les valeurs d'un noeud

            //Enregistrement du fichier XML
            xmlDocument.Save(dossierExecutable + "/ComedecLink-4.0.0/" + "/in//RepAuthentificationRecupEC.xml");

            //Execution du fichier batch

            Process.Start(dossierExecutable + @"/ComedecLink-4.0.0/" + "OrdreRepRecupEC.bat");
        }

        #endregion

        #region Traitement des FonctionAcquittementReceptionDemande
        /// <summary>
        /// Fills the receipt-acknowledgement template with idSysteme, libelle and identifiantPfecd,
        /// then reports through fichierSortie: "OK" once the template is saved, replaced by "KO"
        /// only when the batch cannot be started.
        /// </summary>
        private static void FonctionAcquittementReceptionDemande(int IdInstruction, int IdSysteme, string libelle, int identifiantPfecd,string fichierSortie)
        {

            //Début code stable
            var xmlDocument = new XmlDocument();

            string dossierExecutable = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            // Loads this operation's own template; unlike the list operations it takes no
            // fichierSortie slot.
            xmlDocument.Load(dossierExecutable + "/ComedecLink-4.0.0/" +  "/in//RepAuthentificationAcquittementRD.xml");

            var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("as", "http://xml.ants.interieur.gouv.fr/schema");
            var idEditor = xmlDocument.SelectSingleNode("as:Orders/as:Id", nsmgr);
            // Same Id rule as the other templates: the root must be Orders with an Id child, or
            // this line throws.
            idEditor.InnerText = IdInstruction.ToString();

            XmlNodeList nodemethodes = xmlDocument.SelectNodes("as:Orders/as:Instructions/as:Instruction/as:Method/as:Parameters/as:Parameter", nsmgr);

            //Début section traitement boucle pour récuperer les valeurs d'un noeud

            if (nodemethodes != null)
            {
                foreach (XmlNode nodemethode in nodemethodes)
                {
                    foreach (XmlNode nodeParametre in nodemethode.ChildNodes)
                    {
                        // fichierSortie is not written into this template; this method writes that
                        // file itself further down.
                        if (nodeParametre.InnerText == "idSysteme")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = IdSysteme.ToString();
                            lastNode.InnerXml = IdSysteme.ToString();
                            break;
                        }

                        if (nodeParametre.InnerText == "libelle")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = libelle;
                            lastNode.InnerXml = libelle;
                            break;
                        }
                        // identifiantPfecd defaults to 0 in Main, so a missing key still produces
                        // a filled template carrying "0".
                        if (nodeParametre.InnerText == "identifiantPfecd")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = identifiantPfecd.ToString();
                            lastNode.InnerXml = identifiantPfecd.ToString();
                            break;
                        }

                    }
                }
            }
            //Fin section traitement boucle pour récuperer les valeurs d'un noeud


            //Enregistrement du fichier XML

            xmlDocument.Save(dossierExecutable + "//ComedecLink-4.0.0//" + "in//RepAuthentificationAcquittementRD.xml");


            // On écrit le fichier correctement (ok), en remplaçant le résultat d'un run précédent
            System.IO.File.WriteAllText(fichierSortie, "OK");

            //Execution du fichier batch 
            try
            {
                // Process.Start throws only if the launch itself fails, for example with
                // Win32Exception when the batch file is missing. A batch that starts and then
                // fails still leaves "OK".
                Process.Start(dossierExecutable + @"/ComedecLink-4.0.0/" + "OrdreRepAcquittementRD.bat");
            }
            // Si le fichier n'est pas creé on s'attrappe l'exception pour ecrire un fichier (KO)
            catch
            {
                // A launch failure overwrites the "OK" just written in fichierSortie with "KO".
                System.IO.StreamWriter file = new System.IO.StreamWriter(fichierSortie);
                // WriteLine appends a line break, so the failure file reads "KO" plus a newline,
                // while the success file holds only "OK".
                file.WriteLine("KO");
                file.Close();
            }
            //Fin code stable
        }

        #endregion

        #region Traitement des FonctionCreationPdfSignature


        /// <summary>
        /// Starts the PDF generation batch and returns a task that completes when the process
        /// exits. EnableRaisingEvents must be set before Start, or Exited never fires and the task
        /// never completes. The exit code is not inspected, so the task completes with true
        /// whatever the batch's outcome.
        /// </summary>
        private static Task RunGenerationPDFAsync()
        {
            var tcs = new TaskCompletionSource<bool>();

            // Writes a diagnostic line with no trailing newline. The '@' sits between folder and
            // batch path, so the printed text differs from the path that is actually run.
            Console.Write(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "@" + "//pdfg-3.6.04//pdfg_generate_and_sign.bat");          
           
            var process = new System.Diagnostics.Process
            {
                StartInfo = { FileName = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//pdfg-3.6.04//pdfg_generate_and_sign.bat" },
                EnableRaisingEvents = true
            };

            // Runs once, on a thread-pool thread after exit. Nothing reads the process object
            // after this handler, so disposing it here ends its use.
            process.Exited += (sender, args) =>
            {
                tcs.SetResult(true);
                process.Dispose();
            };

            // If Start throws, the exception leaves this method before any task is returned, so
            // the caller's try block still catches it.
            process.Start();

            return tcs.Task;
        }

        /// <summary>
        /// Hashes the input XML, copies it into the generator's input folder, and resets the
        /// config's documents list to one entry that points at that copy with the hash as crc. It
        /// then runs the generator, waits for it to exit and sorts the output folder.
        /// </summary>
        private async static Task FonctionCreationPdfSignature(string NomFichierXML,string DossierXML)
        {

            // DossierXML is concatenated without a separator, so it must end with one.
            // "C:\\data\\" + "acte.xml" works, whereas "C:\\data" would give "C:\\dataacte.xml".
            string cheminFichierXML = DossierXML + NomFichierXML;

            System.IO.FileStream fs = System.IO.File.OpenRead(DossierXML + NomFichierXML);

            SHA256Managed sha = new SHA256Managed();
            // ComputeHash reads the stream to the end. BitConverter gives text like "AB-01-..."
            // which becomes lowercase hex without dashes, for example bytes 0xAB, 0x01 give
            // "ab01", 64 characters in all for SHA-256.
            String hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty).ToLower();
            fs.Close();

            //Copie du fichier d'entrée dans le dossier pdfg
            System.IO.File.Copy(cheminFichierXML, System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//pdfg-3.6.04//" + "pdfg.in//" + NomFichierXML, true);

            XmlDocument configXMLPdfg = new XmlDocument();
            configXMLPdfg.Load(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName)+"//pdfg-3.6.04//"+"config//config_pdfg_generate_and_sign.xml");

            // LastChild of the document is taken as the config root. That holds as long as
            // nothing, such as a trailing comment, follows the root element.
            XmlNode xmlnode = configXMLPdfg.LastChild;

            // The first pass empties every documents section, and RemoveAll also strips that
            // section's attributes. Changing a section's children does not disturb this loop,
            // because the root's own child list stays the same.
            foreach (XmlNode node in xmlnode.ChildNodes)
            {
                if (node.Name == "documents")
                {
                    node.RemoveAll();
                    configXMLPdfg.Save(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName)+"//pdfg-3.6.04//" + "config//config_pdfg_generate_and_sign.xml");
                }
            }

            if (xmlnode != null)
            {
                foreach (XmlNode nodeSection in xmlnode.ChildNodes)
                {             
                        if (nodeSection.Name == "documents")
                        {
                            // With this namespace URI the new element belongs to the schema
                            // namespace. If the documents section declares another default
                            // namespace, serialisation adds an xmlns attribute to the new element.
                            XmlNode nod = configXMLPdfg.CreateNode(XmlNodeType.Element, "document", "http://xml.ants.interieur.gouv.fr/schema");
                            XmlElement elem = (XmlElement)nod;
                            // The url points at the copy made above rather than the original in
                            // DossierXML. crc is the hash of the original, which the copy matches
                            // byte for byte.
                            elem.SetAttribute("url", "file://localhost/" + System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "/pdfg-3.6.04/pdfg.in/" + NomFichierXML);
                            elem.SetAttribute("crc", hash);
                            nodeSection.AppendChild(nod);
                            // Saving after the append writes the finished config that the
                            // generator batch reads when it starts below.
                            configXMLPdfg.Save(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//pdfg-3.6.04//" + "config//config_pdfg_generate_and_sign.xml");

                        }             
                   
                }
            }

            // Execution de la fonction de création du PDF,Check de la réussite et Delete du wso.out
            try
            {
                 // If the batch cannot be started, the error is printed and wso.out is left as it
                 // is.
                 await RunGenerationPDFAsync();               
            }
            catch (Exception e)
            {
                Console.WriteLine("\nThe following Exception was raised : {0}", e.Message);
                return;
            }


              // After the batch has exited, every file under the generator's output folder,
              // subfolders included, is either copied to its in folder and deleted, or simply
              // deleted.
              String[] filePaths = Directory.GetFiles(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//pdfg-3.6.04//wso.out", "*.*", SearchOption.AllDirectories);

              // Only the part before the first '.' is used for matching. "acte.v1.xml" gives
              // "acte", and any output whose name contains "acte", such as "acte_signe.pdf" or
              // "reacte.pdf", is kept.
              String[] name = NomFichierXML.Split(new char[] { '.' });

              foreach (String file in filePaths)
              {
                  FileInfo fileInfo = new FileInfo(file);

                  if (fileInfo.Name.Contains(name[0]) == true)
                  {
                      // The copy overwrites a file of the same name left in pdfg-3.6.04/in by an
                      // earlier run.
                      System.IO.File.Copy(file, System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//pdfg-3.6.04//" + "in//" + fileInfo.Name, true);
                      // Copy with overwrite followed by Delete, rather than Move, so a same-named
                      // file in the destination is replaced instead of raising an exception.
                      System.IO.File.Delete(file);
                  }
                  else
                  {
                      // Files that do not match are removed, so they cannot be picked up by a
                      // later run.
                      System.IO.File.Delete(file);
                  }
              }
          }


        #endregion

        #region Traitement des FonctionEnvoieReponseEC

        /// <summary>
        /// Fills the reply-sending template with identifiantPfecd and the reply envelope, PDF and
        /// signature names, and launches its batch. It then immediately overwrites
        /// RetourCheminFichier with a fixed French completion message, whether or not the batch
        /// later succeeds.
        /// </summary>
        private static void FonctionEnvoieReponseEC(int IdInstruction, int IdSysteme, string libelle, int identifiantPfecd, string EnveloppeReponse, string reponsePDF, string signature,string RetourCheminFichier)
        {
            var xmlDocument = new XmlDocument();
            string dossierExecutable = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            xmlDocument.Load(dossierExecutable + "//ComedecLink-4.0.0//" + "in//RepAuthentificationEnvoieReponseEC.xml");

            var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("as", "http://xml.ants.interieur.gouv.fr/schema");
            var idEditor = xmlDocument.SelectSingleNode("as:Orders/as:Id", nsmgr);
            idEditor.InnerText = IdInstruction.ToString();

            // The same Parameter walk as the other template operations, with six recognised names
            // for this template.
            XmlNodeList nodemethodes = xmlDocument.SelectNodes("as:Orders/as:Instructions/as:Instruction/as:Method/as:Parameters/as:Parameter", nsmgr);

            //Début section traitement boucle pour récuperer les valeurs d'un noeud

            if (nodemethodes != null)
            {
                foreach (XmlNode nodemethode in nodemethodes)
                {
                    foreach (XmlNode nodeParametre in nodemethode.ChildNodes)
                    {
                        if (nodeParametre.InnerText == "idSysteme")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = IdSysteme.ToString();
                            lastNode.InnerXml = IdSysteme.ToString();
                            break;
                        }

                        if (nodeParametre.InnerText == "libelle")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = libelle;
                            lastNode.InnerXml = libelle;
                            break;
                        }
                        if (nodeParametre.InnerText == "identifiantPfecd")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = identifiantPfecd.ToString();
                            lastNode.InnerXml = identifiantPfecd.ToString();
                            break;
                        }

                        // Template slot names differ from the input keys: NomEnveloppeReponse
                        // fills "enveloppeReponse", NomReponsePDF fills "reponse" and Signature
                        // fills "signature".
                        if (nodeParametre.InnerText == "enveloppeReponse")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = EnveloppeReponse;
                            lastNode.InnerXml = EnveloppeReponse;
                            break;
                        }

                        // The slot is named "reponse" but receives the PDF file name, not the PDF
                        // content.
                        if (nodeParametre.InnerText == "reponse")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = reponsePDF;
                            lastNode.InnerXml = reponsePDF;
                            break;
                        }

                        // Only the signature value from the input file is written; nothing here
                        // reads or checks the signature itself.
                        if (nodeParametre.InnerText == "signature")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = signature;
                            lastNode.InnerXml = signature;
                            break;
                        }
                    }
                }
            }
            //Fin section traitement boucle pour récuperer les valeurs d'un noeud

            //Enregistrement du fichier XML
            xmlDocument.Save(dossierExecutable + "//ComedecLink-4.0.0//" + "in//RepAuthentificationEnvoieReponseEC.xml");

            //Execution du fichier batch
            Process.Start(dossierExecutable + @"/ComedecLink-4.0.0/" + "OrdreRepEnvoieReponseEC.bat");

            //Création du fichier réponse de retour
            File.WriteAllText(RetourCheminFichier, "La fonction est terminée, veuillez consulter son status.");

        }


        #endregion

        #region Traitement des FonctionStatutReponseECListe

        /// <summary>
        /// Fills the reply-status list template with idSysteme, libelle, the identifier list and
        /// fichierSortie. The ListeIdentifiant input value arrives here as listeReference.
        /// </summary>
        private static void FonctionStatutReponseECListe(int IdInstruction, int IdSysteme, string libelle,string listeReference,string fichierSortie)
        {

            //Début code stable
            var xmlDocument = new XmlDocument();
            string dossierExecutable = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            // Loads the template from the in folder and saves it back there, like the other order
            // operations.
            xmlDocument.Load(dossierExecutable + "//ComedecLink-4.0.0//" + "in//RepAuthentificationStatutReponseECListe.xml");
            var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("as", "http://xml.ants.interieur.gouv.fr/schema");
            var idEditor = xmlDocument.SelectSingleNode("as:Orders/as:Id", nsmgr);
            idEditor.InnerText = IdInstruction.ToString();

            XmlNodeList nodemethodes = xmlDocument.SelectNodes("as:Orders/as:Instructions/as:Instruction/as:Method/as:Parameters/as:Parameter", nsmgr);

            //Début section traitement boucle pour récuperer les valeurs d'un noeud

            if (nodemethodes != null)
            {
                foreach (XmlNode nodemethode in nodemethodes)
                {
                    foreach (XmlNode nodeParametre in nodemethode.ChildNodes)
                    {
                        if (nodeParametre.InnerText == "idSysteme")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = IdSysteme.ToString();
                            lastNode.InnerXml = IdSysteme.ToString();
                            break;
                        }

                        if (nodeParametre.InnerText == "libelle")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = libelle;
                            lastNode.InnerXml = libelle;
                            break;
                        }   
                        //Pour StatutReponseECListe , il faut passer par la liste des references

                        if (nodeParametre.InnerText == "listeReference")
                        {
                            // The list is inserted as one string, exactly as read from its input
                            // line, with whatever separator the input used. Because the input is
                            // split on '=', the list itself cannot contain '='.
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = listeReference;
                            lastNode.InnerXml = listeReference;
                            break;
                        }

                        // Names the file the batch is told to use for its result; this method does
                        // not write it.
                        if (nodeParametre.InnerText == "fichierSortie")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = fichierSortie;
                            lastNode.InnerXml = fichierSortie;
                            break;
                        }

                    }
                }
            }
            //Fin section traitement boucle pour récuperer les valeurs d'un noeud

            //Enregistrement du fichier XML

            xmlDocument.Save(dossierExecutable + "//ComedecLink-4.0.0//" + "in//RepAuthentificationStatutReponseECListe.xml");

            //Execution du fichier batch

            Process.Start(dossierExecutable + @"/ComedecLink-4.0.0/" + "OrdreRepStatutReponseECListe.bat");
            //Fin code stable
        }


        #endregion

        #region Traitement des FonctionCreerManifeste

        /// <summary>
        /// The same launch-and-signal pattern as the PDF runner, applied to the manifest generator
        /// batch. The returned task completes on exit whatever the exit code.
        /// </summary>
        private static Task RunGenerationMNFAsync()
        {
            var tcs = new TaskCompletionSource<bool>();

            var process = new System.Diagnostics.Process
            {
                StartInfo = { FileName = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "/Mfg-0.0.4/mfg_generate_and_sign.bat" },
                EnableRaisingEvents = true
            };

            process.Exited += (sender, args) =>
            {
                tcs.SetResult(true);
                process.Dispose();
            };

            process.Start();

            return tcs.Task;
        }


        /// <summary>
        /// Chooses a template file name from TypeTemplate and points the first and last entries of
        /// the generator config's documents section at that template and at the request file in the
        /// generator's input folder. It then saves the config and runs the generator batch. Being
        /// async void, it cannot be awaited, so Main resumes as soon as the batch has been started.
        /// </summary>
        private async static void FonctionCreerManifeste(string TypeTemplate, string NomFichierDemande)
        {
            //Choix type de template
            string nomTemplate = "";

            // Codes are case-sensitive. "AD" selects the DC template, and any other code leaves
            // nomTemplate empty, so the template path ends at the input folder itself.
            switch (TypeTemplate)
            {
                case "AN":
                    nomTemplate = "template.demande.AN-0.5.txt";
                    break;
                case "AM":
                    nomTemplate = "template.demande.AM.txt";
                    break;
                case "AD":
                    nomTemplate = "template.demande.DC.txt";
                    break;
                default:
                    break;
            }

            //Configuration xml

            XmlDocument configXMLMfg = new XmlDocument();
            configXMLMfg.Load(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//Mfg-0.0.4//" + "config//config_mfg_generate_and_sign.xml");

            // Assumes the root element is the document's last node, as in the PDF config handling.
            XmlNode xmlnode = configXMLMfg.LastChild;

            if (xmlnode != null)
            {
                foreach (XmlNode nodeSection in xmlnode.ChildNodes)
                {
                    if (nodeSection.Name == "documents")
                    {
                        // Both ends of documents are cast to XmlElement, so a comment or
                        // whitespace node at either end throws InvalidCastException. With a single
                        // child, both assignments hit the same element and the request path is the
                        // one that remains.
                        XmlElement elemTemplete = (XmlElement)nodeSection.FirstChild;
                        elemTemplete.InnerText = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//Mfg-0.0.4//mfg.in//" + nomTemplate;
                        elemTemplete.InnerXml = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//Mfg-0.0.4//mfg.in//" + nomTemplate;

                        XmlElement elemDemande = (XmlElement)nodeSection.LastChild;
                        // NomFichierDemande is taken as a bare file name. The path written here
                        // expects the file to be in the generator's input folder already.
                        elemDemande.InnerText = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//Mfg-0.0.4//mfg.in//" + NomFichierDemande;
                        elemDemande.InnerXml = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//Mfg-0.0.4//mfg.in//" + NomFichierDemande;

                        // Saved once for each documents section found, before the generator batch
                        // is started below.
                        configXMLMfg.Save(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//Mfg-0.0.4//" + "config//config_mfg_generate_and_sign.xml");

                    }
                }
            }

            // Control returns to Main here, and Main then ends. The batch started here keeps
            // running as a separate process.
            await RunGenerationMNFAsync();
        }

     #endregion

        #region FonctionDemandeVerificationEC

        /// <summary>
        /// Collects the manifest generator's output and the manifest into the tool's in folder. It
        /// then fills the verification request template with idSysteme, the envelope and request
        /// names, the manifest name and the collected file name, and launches its batch.
        /// </summary>
        private static void FonctionDemandeVerificationEC(int IdInstruction,int IdSysteme,string Libelle, string Manifeste,string NomFichierEnveloppeDemande,string NomFichierDemande,string fichierSortie)
        {

            // Lists every file under the generator's output folder, recursively. Each one is
            // either moved to the tool's in folder or deleted.
            string[] filePaths = Directory.GetFiles(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//Mfg-0.0.4//wso.out", "*.*", SearchOption.AllDirectories);


            // For example, Manifeste "mnf.xml" gives "mnf", and output files whose names contain
            // "mnf" are moved.
            string[] name = Manifeste.Split(new char[] { '.' });
            string nameFileManifest = "";

            foreach (String file in filePaths)
            {
                FileInfo fileInfo = new FileInfo(file);

                if (fileInfo.Name.Contains(name[0]) == true)
                {
                    // File.Move throws IOException if a file of that name is already in the
                    // destination, which stops the run before the template is filled.
                    System.IO.File.Move(file, System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//ComedecLink-4.0.0//" + "in//" + fileInfo.Name);
                    // The file was just moved, so this Delete finds nothing; File.Delete does not
                    // throw for a missing file.
                    System.IO.File.Delete(file);
                    // If several files match, the name of the last one listed is kept. If none
                    // match, this stays empty and an empty signatureManifest is written.
                    nameFileManifest = fileInfo.Name;
                }
                else
                {
                    System.IO.File.Delete(file);
                }
            }

            // The manifest is moved from the generator's mfg.output folder only when a file with
            // that exact name is not already in the in folder, for example when the loop above did
            // not already move it. If neither place has it, Move throws FileNotFoundException.
            if (!System.IO.File.Exists(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//ComedecLink-4.0.0//" + "in//" + Manifeste))
            {
                System.IO.File.Move(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//Mfg-0.0.4/mfg.output//" + Manifeste, System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//ComedecLink-4.0.0//" + "in//" + Manifeste);
                System.IO.File.Delete(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "//Mfg-0.0.4/mfg.output//" + Manifeste);
            }

            //Début code stable Fonction
            var xmlDocument = new XmlDocument();
            string dossierExecutable = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            xmlDocument.Load(dossierExecutable + "//ComedecLink-4.0.0//" + "in//DemAutentificationDemandeVerifEC.xml");

            var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("as", "http://xml.ants.interieur.gouv.fr/schema");
            var idEditor = xmlDocument.SelectSingleNode("as:Orders/as:Id", nsmgr);
            // The Id is set only after the files have been moved, so a failure while moving leaves
            // this template as it was.
            idEditor.InnerText = IdInstruction.ToString();

            XmlNodeList nodemethodes = xmlDocument.SelectNodes("as:Orders/as:Instructions/as:Instruction/as:Method/as:Parameters/as:Parameter", nsmgr);

            //Début section traitement boucle pour récuperer les valeurs d'un noeud

            if (nodemethodes != null)
            {
                foreach (XmlNode nodemethode in nodemethodes)
                {
                    foreach (XmlNode nodeParametre in nodemethode.ChildNodes)
                    {
                        if (nodeParametre.InnerText == "idSysteme")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = IdSysteme.ToString();
                            lastNode.InnerXml = IdSysteme.ToString();
                            break;
                        }

                        // This template uses request-side names: enveloppeDemande, demande,
                        // signatureManifest and manifest. It has no libelle check.
                        if (nodeParametre.InnerText == "enveloppeDemande")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = NomFichierEnveloppeDemande;
                            lastNode.InnerXml = NomFichierEnveloppeDemande;
                            break;
                        }

                        if (nodeParametre.InnerText == "demande")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = NomFichierDemande;
                            lastNode.InnerXml = NomFichierDemande;
                            break;
                        }

                        // Receives the name collected from the generator output, not a value from
                        // the input file.
                        if (nodeParametre.InnerText == "signatureManifest")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = nameFileManifest;
                            lastNode.InnerXml = nameFileManifest;
                            break;
                        }

                        if (nodeParametre.InnerText == "manifest")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = Manifeste;
                            lastNode.InnerXml = Manifeste;
                            break;
                        }
                    }
                }
            }
            //Fin section traitement boucle pour récuperer les valeurs d'un noeud

            //Enregistrement du fichier XML

            xmlDocument.Save(dossierExecutable + "//ComedecLink-4.0.0//" + "in//DemAutentificationDemandeVerifEC.xml");

            //Execution du fichier batch
            Process.Start(dossierExecutable + @"/ComedecLink-4.0.0/" + "OrdreDemDemandeVerifEC.bat");
            //Fin code stable

        }

        #endregion

        #region FonctionStatutECListe

        /// <summary>
        /// The request-side counterpart of the reply-status list. It fills its own template with
        /// the same four values, ListeIdentifiant going into listeReference, and launches its
        /// batch.
        /// </summary>
        private static void FonctionStatutECListe(int IdInstruction, int IdSysteme, string Libelle,string ListeIdentifiant,string fichierSortie)
        {
            //Début code stable
            var xmlDocument = new XmlDocument();
            string dossierExecutable = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            // A separate template file from the reply-status list, so filling one never alters the
            // other.
            xmlDocument.Load(dossierExecutable + "//ComedecLink-4.0.0//" + "in//DemStatutECListe.xml");
            var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("as", "http://xml.ants.interieur.gouv.fr/schema");
            var idEditor = xmlDocument.SelectSingleNode("as:Orders/as:Id", nsmgr);
            idEditor.InnerText = IdInstruction.ToString();

            XmlNodeList nodemethodes = xmlDocument.SelectNodes("as:Orders/as:Instructions/as:Instruction/as:Method/as:Parameters/as:Parameter", nsmgr);

            //Début section traitement boucle pour récuperer les valeurs d'un noeud

            if (nodemethodes != null)
            {
                foreach (XmlNode nodemethode in nodemethodes)
                {
                    foreach (XmlNode nodeParametre in nodemethode.ChildNodes)
                    {
                        if (nodeParametre.InnerText == "idSysteme")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = IdSysteme.ToString();
                            lastNode.InnerXml = IdSysteme.ToString();
                            break;
                        }

                        if (nodeParametre.InnerText == "libelle")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = Libelle;
                            lastNode.InnerXml = Libelle;
                            break;
                        }
                        //Pour StatutReponseECListe , il faut passer par la liste des references

                        if (nodeParametre.InnerText == "listeReference")
                        {
                            // ListeIdentifiant is the same input value that StatutReponseECListe
                            // uses; only the template and the batch differ.
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = ListeIdentifiant;
                            lastNode.InnerXml = ListeIdentifiant;                          
                            break;
                        }

                        if (nodeParametre.InnerText == "fichierSortie")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = fichierSortie;
                            lastNode.InnerXml = fichierSortie;
                            break;
                        }

                    }
                }
            }
            //Fin section traitement boucle pour récuperer les valeurs d'un noeud


            //Enregistrement du fichier XML

            xmlDocument.Save(dossierExecutable + "//ComedecLink-4.0.0//" + "in//DemStatutECListe.xml");

            //Execution du fichier batch

            Process.Start(dossierExecutable + @"/ComedecLink-4.0.0/" + "OrdreDemStatutECListe.bat");
            //Fin code stable

        }

        #endregion

        #region FonctionDemRecuperationECListeStatut

        /// <summary>
        /// The request-side counterpart of the status-filtered list retrieval. It fills the same
        /// five values into a separate template and batch.
        /// </summary>
        private static void FonctionDemRecuperationECListeStatut(int IdInstruction, int IdSysteme, string Libelle,string Statut,string fichierSortie,string Param)
        {
            //Début code stable
            var xmlDocument = new XmlDocument();

            string dossierExecutable = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            // Loaded and saved at the same path, so the values filled in here persist into the
            // next run's starting template.
            xmlDocument.Load(dossierExecutable + "//ComedecLink-4.0.0//" + "in//DemRecuperationECListeStatut.xml");
            var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("as", "http://xml.ants.interieur.gouv.fr/schema");
            var idEditor = xmlDocument.SelectSingleNode("as:Orders/as:Id", nsmgr);
            idEditor.InnerText = IdInstruction.ToString();

            XmlNodeList nodemethodes = xmlDocument.SelectNodes("as:Orders/as:Instructions/as:Instruction/as:Method/as:Parameters/as:Parameter", nsmgr);

            //Début section traitement boucle pour récuperer les valeurs d'un noeud

            if (nodemethodes != null)
            {
                foreach (XmlNode nodemethode in nodemethodes)
                {
                    foreach (XmlNode nodeParametre in nodemethode.ChildNodes)
                    {
                        if (nodeParametre.InnerText == "idSysteme")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = IdSysteme.ToString();
                            lastNode.InnerXml = IdSysteme.ToString();
                            break;
                        }

                        if (nodeParametre.InnerText == "libelle")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = Libelle;
                            lastNode.InnerXml = Libelle;
                            break;
                        }

                        // Statut comes from the Statut input key, the same value the other status
                        // operations receive.
                        if (nodeParametre.InnerText == "statut")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = Statut;
                            lastNode.InnerXml = Statut;
                            break;
                        }

                        // Param comes from the Param input key, and only the text before any
                        // second '=' survived parsing.
                        if (nodeParametre.InnerText == "param")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = Param;
                            lastNode.InnerXml = Param;
                            break;
                        }

                        if (nodeParametre.InnerText == "fichierSortie")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = fichierSortie;
                            lastNode.InnerXml = fichierSortie;
                            break;
                        }
                    }
                }
            }
            //Fin section traitement boucle pour récuperer les valeurs d'un noeud

            //Enregistrement du fichier XML

            xmlDocument.Save(dossierExecutable + "//ComedecLink-4.0.0//" + "in//DemRecuperationECListeStatut.xml");

            //Execution du fichier batch

            Process.Start(dossierExecutable + @"/ComedecLink-4.0.0/" + "OrdreDemRecupECListeStatut.bat");
            //Fin code stable

        }

        #endregion

        #region FonctionDemRecuperationReponseEC

        /// <summary>
        /// Fills the reply-retrieval template with identifiantPfecd, mode, the three reply file
        /// names and preuveSignature. The slots reponse and signature are fed from NomReponsePDF
        /// and Signature.
        /// </summary>
        private static void FonctionDemRecuperationReponseEC(int IdInstruction, int IdSysteme, string Libelle,int IdentifiantPfecd,string mode,string NomEnveloppeReponse,string NomReponsePDF,string Signature,string preuveSignature)
        {
            //Début code stable
            var xmlDocument = new XmlDocument();
            string dossierExecutable = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            xmlDocument.Load(dossierExecutable + "//ComedecLink-4.0.0//" + "in//DemRecuperationReponseEC.xml");
            var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("as", "http://xml.ants.interieur.gouv.fr/schema");
            var idEditor = xmlDocument.SelectSingleNode("as:Orders/as:Id", nsmgr);
            idEditor.InnerText = IdInstruction.ToString();

            XmlNodeList nodemethodes = xmlDocument.SelectNodes("as:Orders/as:Instructions/as:Instruction/as:Method/as:Parameters/as:Parameter", nsmgr);

            //Début section traitement boucle pour récuperer les valeurs d'un noeud

            if (nodemethodes != null)
            {
                foreach (XmlNode nodemethode in nodemethodes)
                {
                    foreach (XmlNode nodeParametre in nodemethode.ChildNodes)
                    {
                        // Eight names are checked in turn, and the first match within a Parameter
                        // decides which value it receives.
                        if (nodeParametre.InnerText == "idSysteme")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = IdSysteme.ToString();
                            lastNode.InnerXml = IdSysteme.ToString();
                            break;
                        }
           
                        

                        if (nodeParametre.InnerText == "libelle")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = Libelle;
                            lastNode.InnerXml = Libelle;
                            break;
                        }

                        if (nodeParametre.InnerText == "identifiantPfecd")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = IdentifiantPfecd.ToString();
                            lastNode.InnerXml = IdentifiantPfecd.ToString();
                            break;
                        }
                        // mode is copied verbatim; nothing here limits its values.
                        if (nodeParametre.InnerText == "mode")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = mode;
                            lastNode.InnerXml = mode;
                            break;
                        }
                        if (nodeParametre.InnerText == "enveloppeReponse")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = NomEnveloppeReponse;
                            lastNode.InnerXml = NomEnveloppeReponse;
                            break;
                        }
                        if (nodeParametre.InnerText == "reponse")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = NomReponsePDF;
                            lastNode.InnerXml = NomReponsePDF;
                            break;
                        }
                        if (nodeParametre.InnerText == "signature")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = Signature;
                            lastNode.InnerXml = Signature;
                            break;
                        }
                        // preuveSignature comes from the lower-case input key of the same name,
                        // and is empty when that key is missing.
                        if (nodeParametre.InnerText == "preuveSignature")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = preuveSignature;
                            lastNode.InnerXml = preuveSignature;
                            break;
                        }


                    }
                }
            }
            //Fin section traitement boucle pour récuperer les valeurs d'un noeud


            //Enregistrement du fichier XML

            xmlDocument.Save(dossierExecutable + "//ComedecLink-4.0.0//" + "in//DemRecuperationReponseEC.xml");

            //Execution du fichier batch

            Process.Start(dossierExecutable + @"/ComedecLink-4.0.0/" + "OrdreDemRecuperationReponseEC.bat");
            //Fin code stable
        }

        #endregion

        #region FonctionDemAcquittementStatut

        /// <summary>
        /// Fills the status-acknowledgement template and launches its batch without waiting. It
        /// then makes sure a result file exists beside the executable.
        /// </summary>
        private static void FonctionAcquittementStatut(int IdInstruction, int IdSysteme, string Libelle, int IdentifiantPfecd, string Statut, string Param, string fichierSortie)
        {
            //Début code stable
            var xmlDocument = new XmlDocument();
            string dossierExecutable = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            // This template has slots for identifiantPfecd, statut and param but none for
            // fichierSortie; that file is handled after the launch.
            xmlDocument.Load(dossierExecutable + "//ComedecLink-4.0.0//" + "in//DemAcquittementStatut.xml");


            var nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("as", "http://xml.ants.interieur.gouv.fr/schema");
            var idEditor = xmlDocument.SelectSingleNode("as:Orders/as:Id", nsmgr);
            idEditor.InnerText = IdInstruction.ToString();

            XmlNodeList nodemethodes = xmlDocument.SelectNodes("as:Orders/as:Instructions/as:Instruction/as:Method/as:Parameters/as:Parameter", nsmgr);

            //Début section traitement boucle pour récuperer les valeurs d'un noeud

            if (nodemethodes != null)
            {
                foreach (XmlNode nodemethode in nodemethodes)
                {
                    foreach (XmlNode nodeParametre in nodemethode.ChildNodes)
                    {
                        if (nodeParametre.InnerText == "idSysteme")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = IdSysteme.ToString();
                            lastNode.InnerXml = IdSysteme.ToString();
                            break;
                        }

                        if (nodeParametre.InnerText == "libelle")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = Libelle;
                            lastNode.InnerXml = Libelle;
                            break;
                        }

                        if (nodeParametre.InnerText == "identifiantPfecd")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = IdentifiantPfecd.ToString();
                            lastNode.InnerXml = IdentifiantPfecd.ToString();
                            break;
                        }
                        if (nodeParametre.InnerText == "statut")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = Statut;
                            lastNode.InnerXml = Statut;
                            break;
                        }
                        if (nodeParametre.InnerText == "param")
                        {
                            XmlNode lastNode = nodemethode.LastChild;
                            lastNode.InnerText = Param;
                            lastNode.InnerXml = Param;
                            break;
                        }
                    }
                }
            }
            //Fin section traitement boucle pour récuperer les valeurs d'un noeud
            //Enregistrement du fichier XML

            xmlDocument.Save(dossierExecutable + "//ComedecLink-4.0.0//" + "in//DemAcquittementStatut.xml");

            //Execution du fichier batch

            Process.Start(dossierExecutable + @"/ComedecLink-4.0.0/" + "OrdreDemAcquittementStatut.bat");

            // fichierSortie is appended to the executable folder with "/" by plain concatenation,
            // so it should be a relative name. A bare "ack.txt" lands beside the executable.
            string ficherRetourBatch = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "/" + fichierSortie;

            // Si le fichier n'existe pas, il est créé puis on écrit le fichier correctement (ok)
            if (!System.IO.File.Exists(ficherRetourBatch))
            {
                // Create then Close makes the empty file before the writer reopens it. An existing
                // file is left untouched, whatever it contains.
                System.IO.File.Create(ficherRetourBatch).Close();
                System.IO.StreamWriter file = new System.IO.StreamWriter(ficherRetourBatch);
                // Written as soon as the batch has been started, without waiting for it, and with
                // a trailing line break from WriteLine.
                file.WriteLine("OK");
                file.Close();
            }
            //Fin code stable

        }
        #endregion


    }
}
