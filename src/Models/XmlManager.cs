using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace Intel.My.Bootstrapper.UX.Models
{
    /// <summary>
    /// Encrypts and decrypts XML elements with one shared static AES instance; it is not guarded
    /// for use from more than one thread at once.
    /// </summary>
    internal static class XmlManager
    {
        static RijndaelManaged algorithm;

        /// <summary>
        /// Builds the cipher only when none exists, so a second call before DeInit keeps the
        /// existing key and settings.
        /// </summary>
        static void Init()
        {
            //Create the algorithm.
            if (algorithm == null)
            {
                algorithm = new RijndaelManaged();
                
                // AES needs a 128-bit block; with KeySize 256 the XML Encryption method chosen
                // below is the AES-256 one.
                algorithm.BlockSize = 128;
                algorithm.FeedbackSize = 128;
                algorithm.KeySize = 256;

                algorithm.Padding = PaddingMode.PKCS7;
                algorithm.Mode = CipherMode.CBC;

                //custom key (placeholder, supply the 32-byte key)
                algorithm.Key = new byte[32];
            }
        }

        static void DeInit()
        {
            if (algorithm!=null)
            {
                algorithm.Clear();
                algorithm = null;
            }
        }

        /// <summary>
        /// Encrypts the root element in place, or writes the result to outfile; a file that is
        /// already encrypted is left untouched and nothing is written.
        /// </summary>
        public static void EncryptFile(string file, string outfile=null)
        {
            if (file == null)
                throw new System.ArgumentNullException("file");
            if (!System.IO.File.Exists(file))
                throw new System.ArgumentException("File does not exist","file");
            // Only the parent directory of outfile must exist; the file itself is created or
            // overwritten by Save.
            if (outfile != null && !(Directory.Exists(new FileInfo(outfile).Directory.FullName)))
                throw new System.ArgumentException("Path to write file does not exist: " + outfile, "outfile");

            System.IO.StreamReader streamInput = new StreamReader(file);
            string strInput = streamInput.ReadToEnd();
            streamInput.Close();
            System.Xml.XmlDocument objdoc = new System.Xml.XmlDocument();
            // With no resolver, external entities and DTDs referenced by the file are not fetched
            // while loading.
            objdoc.XmlResolver = null;
            // Trim drops leading whitespace, which LoadXml would otherwise reject before an XML
            // declaration.
            objdoc.LoadXml(strInput.Trim());

            try
            {
                Encrypt(objdoc, objdoc.DocumentElement.Name);
            }
            catch (XmlAlreadyEncryptedException)
            {
                // Returning here skips the save, so the input is never encrypted twice.
                return;
            }

            if (outfile == null)
                objdoc.Save(file);
            else
                objdoc.Save(outfile);
        }

        public static void Encrypt(System.Xml.XmlDocument Doc)
        {
            //This function will encrypt the root element of Doc
            Encrypt(Doc, Doc.DocumentElement.Name);
        }
        /// <summary>
        /// Encrypts only the first element with this tag name and replaces it with an EncryptedData
        /// element.
        /// </summary>
        public static void Encrypt(System.Xml.XmlDocument Doc, string ElementName)
        {
            //Check the arguments.  
            if (Doc == null)
                throw new ArgumentNullException("Doc");
            if (ElementName == null)
                throw new ArgumentNullException("ElementToEncrypt");

            Init();

            SymmetricAlgorithm EncrAlg = algorithm;

            //Find the specified element in the XmlDocument object and create a new XmlElemnt object.
            XmlElement elementToEncrypt = Doc.GetElementsByTagName(ElementName)[0] as XmlElement;

            //Throw an XmlException if the element was not found, or if it is already an EncryptedData element.
            if (elementToEncrypt == null || elementToEncrypt.Name == "EncryptedData")
            {
                // A missing target plus an existing EncryptedData element is read as an
                // already-encrypted document, so callers can tell it apart from a real missing
                // element.
                var enc = Doc.GetElementsByTagName("EncryptedData")[0] as XmlElement;

                if (enc != null)
                    throw new XmlAlreadyEncryptedException("The xml document is already encrypted.");
                else
                    throw new XmlException("The specified element was not found");

            }

            EncryptedXml eXml = new EncryptedXml();

            //Use a fresh random IV for every encryption; it is stored in front of the cipher value.
            EncrAlg.GenerateIV();

            // false encrypts the whole element, tag included, matching the XmlEncElementUrl type
            // set below.
            byte[] encryptedElement = eXml.EncryptData(elementToEncrypt, EncrAlg, false);

            EncryptedData edElement = new EncryptedData();
            edElement.Type = EncryptedXml.XmlEncElementUrl;

            string encryptionMethod = null;

            if (EncrAlg is TripleDES)
            {
                encryptionMethod = EncryptedXml.XmlEncTripleDESUrl;
            }
            else if (EncrAlg is DES)
            {
                encryptionMethod = EncryptedXml.XmlEncDESUrl;
            }
            // Not chained to the checks above, so a TripleDES or DES instance still falls into the
            // else and throws; only Rijndael gets through.
            if (EncrAlg is Rijndael)
            {
                // Any key size other than 128, 192 or 256 leaves encryptionMethod null.
                switch (EncrAlg.KeySize)
                {
                    case 128:
                        encryptionMethod = EncryptedXml.XmlEncAES128Url;
                        break;
                    case 192:
                        encryptionMethod = EncryptedXml.XmlEncAES192Url;
                        break;
                    case 256:
                        encryptionMethod = EncryptedXml.XmlEncAES256Url;
                        break;
                }
            }
            else
            {
                // Throw an exception if the transform is not in the previous categories
                throw new CryptographicException("The specified algorithm is not supported for XML Encryption.");
            }

            edElement.EncryptionMethod = new EncryptionMethod(encryptionMethod);

            edElement.CipherData.CipherValue = encryptedElement;

            EncryptedXml.ReplaceElement(elementToEncrypt, edElement, false);

            // Clearing the algorithm here means the next call rebuilds it through Init.
            DeInit();
        }

        /// <summary>
        /// Decrypts only the first EncryptedData element; throws XmlNotEncryptedException when
        /// there is none.
        /// </summary>
        public static void Decrypt(XmlDocument Doc)
        {
            //Check the arguments.  
            if (Doc == null)
                throw new ArgumentNullException("Doc");

            Init();

            SymmetricAlgorithm DecrAlg = algorithm;

            //Find the specified element in the XmlDocument object and create a new XmlElemnt object.
            XmlElement elementToDecrypt = Doc.GetElementsByTagName("EncryptedData")[0] as XmlElement;

            if (elementToDecrypt == null)
            {
                throw new XmlNotEncryptedException("The EncryptedData element was not found.");
            }

            //Create an EncryptedData object and populate it.
            EncryptedData edElement = new EncryptedData();
            edElement.LoadXml(elementToDecrypt);

            //Create a new EncryptedXml object.
            EncryptedXml exml = new EncryptedXml();

            byte[] decryptedElement = null;

            //Decrypt the element using the symmetric key.
            try
            {
                decryptedElement = exml.DecryptData(edElement, DecrAlg);
            }
            catch (Exception e)
            {
                // The document holds EncryptedData, so a failure here means a wrong key or corrupt
                // data; the caller must not go on with the document still encrypted.
                throw new CryptographicException("The EncryptedData element could not be decrypted.", e);
            }

            //Replace the encryptedData element with the plaintext XML element.
            if (decryptedElement != null)
            {
                exml.ReplaceData(elementToDecrypt, decryptedElement);
            }

            DeInit();
        }
    }
}
