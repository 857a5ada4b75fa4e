/*
 * Loads an XML file into a held document and answers XPath queries against it. Read finds nothing
 * until a Load has succeeded, and failures return null or false instead of throwing.
 */
using System;
using System.Xml;

namespace LibConfigureFile
{
    public class CConfigureReader : IConfigureReader
    {
        private XmlDocument m_xd;

        public CConfigureReader()
        {
            m_xd = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities.
            m_xd.XmlResolver = null;
        }

        #region IConfigureReader Members

        public string Read(string xpath)
        {
            XmlNode node;

            try
            {
                // The path is evaluated relative to the root element. Before Load the root is
                // null, so the exception this raises, like a malformed XPath, yields null.
                node = m_xd.DocumentElement.SelectSingleNode(xpath);
            }
            catch (System.Exception exc)
            {
                return null;
            }

            if (node != null)
            {
                try
                {
                    // Only the first child's value counts: text gives its string, a child element
                    // gives null, and an empty node ends in the catch.
                    return node.ChildNodes[0].Value;
                }
                catch (System.Exception exc)
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        #endregion

        #region IConfigureLoader Members

        public bool Load(string path)
        {
            try
            {
                m_xd.Load(path);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Drops the loaded document, so a later Read returns null until the next Load.
        /// </summary>
        public bool Unload()
        {
            m_xd.RemoveAll();
            return true;
        }

        #endregion
    }
}
