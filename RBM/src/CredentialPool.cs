/*
 * Keeps SNMP credentials in a list and reads or writes them as an XML file. The file's root
 * element holds one SNMPCredential element per credential, and each credential serializes and
 * deserializes its own element. Loading appends to what the pool already holds, so loading the
 * same file twice lists every credential twice. XmlHelper writes and reads the v3 session fields
 * of a CV3SessionHandle as attributes of an element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ValteMex.Net.SNMP;

namespace RBM
{
    /// <summary>
    /// The stored SNMPv3 credentials, kept by name in a file of the program's data folder.
    /// </summary>
    public class CredentialPool
    {
        private readonly List<SNMPCredential> _credentials = new List<SNMPCredential>();

        public IEnumerable<SNMPCredential> Credentials
        {
            get { return _credentials; }
        }

        /// <summary>
        /// The credential of that name, or null.
        /// </summary>
        public SNMPCredential this[string name]
        {
            // Add accepts duplicate names, so this returns the first credential added under that
            // name.
            get { return _credentials.FirstOrDefault(c => c.Name == name); }
        }

        public void Add(SNMPCredential credential)
        {
            _credentials.Add(credential);
        }

        public void Remove(string name)
        {
            // Removes every credential with that name, not just the first.
            _credentials.RemoveAll(c => c.Name == name);
        }

        /// <summary>
        /// Adds the credentials stored in the file; a relative name is taken in the data folder.
        /// A missing file adds nothing.
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            // Path.Combine returns fileName unchanged when it is absolute, so an absolute name
            // bypasses the data folder.
            string path = Path.Combine(Settings.DataFolder, fileName);
            if (!File.Exists(path))
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            // With no resolver, the document does not fetch external DTDs or entities while
            // loading.
            doc.XmlResolver = null;
            doc.Load(path);
            // Only direct children of the root named SNMPCredential are read. Other elements are
            // ignored.
            foreach (XmlElement element in doc.DocumentElement.SelectNodes("SNMPCredential"))
            {
                SNMPCredential credential = new SNMPCredential();
                credential.DeserializeFromXML(element);
                Add(credential);
            }
        }

        public void SaveToFile(string fileName)
        {
            string path = Path.Combine(Settings.DataFolder, fileName);
            // Creates the data folder if it is missing, since Save does not create it. An existing
            // file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("CredentialPool"));
            foreach (SNMPCredential credential in _credentials)
            {
                // Each credential appends its own element under the root.
                credential.SerializeToXML(doc.DocumentElement);
            }
            doc.Save(path);
        }
    }

    public static class XmlHelper
    {
        /// <summary>
        /// A null value writes no attribute.
        /// </summary>
        public static void SetAttribute(XmlDocument doc, XmlElement element, string name, string value)
        {
            if (value != null)
            {
                XmlAttribute attribute = doc.CreateAttribute(name);
                attribute.Value = value;
                element.Attributes.Append(attribute);
            }
        }

        /// <summary>
        /// The two types are written by their enum names. A null username, context, password or key
        /// leaves its attribute out.
        /// </summary>
        public static void SetV3Credentials(XmlDocument doc, XmlElement element, CV3SessionHandle handle)
        {
            SetAttribute(doc, element, "Username", handle.Username);
            SetAttribute(doc, element, "ContextName", handle.ContextName);
            SetAttribute(doc, element, "AuthType", handle.AuthType.ToString());
            SetAttribute(doc, element, "AuthPassword", handle.AuthPassword);
            SetAttribute(doc, element, "AuthKey", handle.AuthKey);
            SetAttribute(doc, element, "PrivacyType", handle.PrivacyType.ToString());
            SetAttribute(doc, element, "PrivacyPassword", handle.PrivacyPassword);
            SetAttribute(doc, element, "PrivacyKey", handle.PrivacyKey);
        }

        /// <summary>
        /// Absent attributes read as empty strings and the None types.
        /// </summary>
        public static void GetV3Credential(XmlElement element, CV3SessionHandle handle)
        {
            SNMPAuth authType;
            SNMPPriv privacyType;
            handle.Username = element.GetAttribute("Username");
            handle.ContextName = element.GetAttribute("ContextName");
            // If TryParse fails or the attribute is missing, authType keeps the enum's default
            // value.
            Enum.TryParse(element.GetAttribute("AuthType"), out authType);
            handle.AuthType = authType;
            handle.AuthPassword = element.GetAttribute("AuthPassword");
            handle.AuthKey = element.GetAttribute("AuthKey");
            Enum.TryParse(element.GetAttribute("PrivacyType"), out privacyType);
            handle.PrivacyType = privacyType;
            handle.PrivacyPassword = element.GetAttribute("PrivacyPassword");
            handle.PrivacyKey = element.GetAttribute("PrivacyKey");
        }
    }
}
