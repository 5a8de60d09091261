using System.Xml;

namespace Intel.My.Bootstrapper.UX.Models
{
    /// <summary>
    /// An object read from and written to an XML node; a file whose root is EncryptedData is
    /// decrypted before it is parsed.
    /// </summary>
    public abstract class XmlConfiguredObject
    {
        protected abstract void ParseXmlNode(XmlNode node);

        public abstract void GenerateXmlDocToSave(XmlDocument saveDoc, XmlNode parent);

        public void LoadXmlFile(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            if (doc.DocumentElement != null && doc.DocumentElement.LocalName == "EncryptedData")
            {
                XmlManager.Decrypt(doc);
            }
            ParseXmlNode(doc.DocumentElement);
        }

        public void SaveXmlFile(string path, string rootName)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(rootName);
            doc.AppendChild(root);
            GenerateXmlDocToSave(doc, root);
            doc.Save(path);
        }
    }
}
