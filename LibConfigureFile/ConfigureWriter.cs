/*
 * Sets the text of every node an XPath matches in the file named by FilePath, loading and saving a
 * fresh document on each Write.
 */
using System;
using System.Xml;

namespace LibConfigureFile
{
    public class ConfigureWriter : IConfigureWriter
    {
        private string m_strFilePath = null;
        public string FilePath
        {
            get { return m_strFilePath; }
            set { m_strFilePath = value; }
        }

        #region IConfigureWriter Members

        public bool Write(string xpath, string xmlvalue)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(m_strFilePath);

                // With no matches the file is still rewritten and true is returned. A null
                // FilePath or a bad XPath returns false.
                XmlNodeList nodes = doc.SelectNodes(xpath);

                foreach (XmlNode node in nodes)
                {
                    node.InnerText = xmlvalue;
                }
                doc.Save(this.m_strFilePath);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        #endregion

    }
}
