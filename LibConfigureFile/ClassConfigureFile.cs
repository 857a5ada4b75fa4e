/*
 * Wraps one XML file path and runs single read, update, append and remove operations on it. Every
 * call first reloads the file into the shared document, so changes made elsewhere are seen, and
 * each write goes straight back to disk. Outcomes are reported through accessSucceeded, which each
 * call sets, and errorMessage. errorMessage is set only on failure, so it keeps the last error
 * text after later successes.
 */
using System;
using System.Xml;

namespace LibConfigureFile
{
    public class ClassConfigureFile
    {
        XmlDocument xml;
        string filePath;
        string errMessage;
        bool accSucceeded;
        public bool accessSucceeded
        {
            get
            {
                return accSucceeded;
            }
        }
        public string errorMessage
        {
            get
            {
                return errMessage;
            }
        }

        public ClassConfigureFile(string xmlFilePath)
        {
            this.xml = new XmlDocument();
            this.xml.XmlResolver = null;
            this.filePath = xmlFilePath;
        }

        public string read(string node)
        {
            try
            {
                // On failure the exception text is returned in place of the value, so callers must
                // check accessSucceeded to tell the two apart. A path matching nothing also fails
                // here, through a null reference.
                this.xml.Load(this.filePath);
                this.accSucceeded = true;
                return this.xml.SelectSingleNode(node).InnerText;
            }
            catch (Exception ex)
            {
                this.accSucceeded = false;
                this.errMessage = ex.Message;
                return ex.Message;
            }
        }

        public bool update(string node, string value)
        {
            try
            {
                this.xml.Load(this.filePath);
                // Only the first node the XPath matches is changed, unlike ConfigureWriter.Write,
                // which changes every match.
                this.xml.SelectSingleNode(node).InnerText = value;
                this.xml.Save(this.filePath);
                this.accSucceeded = true;
                return true;
            }
            catch (Exception ex)
            {
                this.accSucceeded = false;
                this.errMessage = ex.Message;
                return false;
            }
        }

        public bool create(string root, string node, string value)
        {
            try
            {
                this.xml.Load(this.filePath);
                XmlNode newRoot = this.xml.SelectSingleNode(root);
                // The element name is taken literally, not as a path. The new element goes last
                // under the first match of root, and an existing sibling with the same name is
                // kept, not replaced.
                XmlElement newNode = this.xml.CreateElement(node);
                newNode.InnerText = value;
                newRoot.AppendChild(newNode);
                this.xml.Save(this.filePath);
                this.accSucceeded = true;
                return true;
            }
            catch (Exception ex)
            {
                this.accSucceeded = false;
                this.errMessage = ex.Message;
                return false;
            }
        }

        public bool delete(string node)
        {
            try
            {
                this.xml.Load(this.filePath);
                // The element is removed from its parent, so it is gone from the file.
                XmlNode oldNode = this.xml.SelectSingleNode(node);
                oldNode.ParentNode.RemoveChild(oldNode);
                this.xml.Save(this.filePath);
                this.accSucceeded = true;
                return true;
            }
            catch (Exception ex)
            {
                this.accSucceeded = false;
                this.errMessage = ex.Message;
                return false;
            }
        }
    }
}
