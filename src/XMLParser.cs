/*
 * Loads an XML string into an XmlDocument with XmlResolver set to null, so no external resources
 * are fetched. It then collects the elements that match a tag name and resizes the caller's arrays
 * to that count, so a miss leaves them empty and returns false. Each method differs only in which
 * parts of every match it copies.
 */
using System;
using System.Xml;

namespace RKIWeb
{
    public class XMLParser
    {
        public XMLParser()
        {
        }

        /// <summary>
        /// Each match needs at least three children, as the second and third are read, trimmed and
        /// upper-cased; otherwise Item returns null and the call throws.
        /// </summary>
        public bool ParseXMLStringToByte(string XMLstring, string serialnum, string tagname, ref string[] certlist, ref string[] valuelist)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            XmlNodeList nodes;
            int i = 0;
            xmlDoc.LoadXml(XMLstring);
            nodes = xmlDoc.GetElementsByTagName(tagname);
            int count = nodes.Count;
            Array.Resize<string>(ref certlist, count);
            Array.Resize<string>(ref valuelist, count);
            for (i = 0; i <= nodes.Count - 1; i++)
            {
                certlist[i] = nodes[i].ChildNodes.Item(1).InnerText.Trim().ToUpper();
                valuelist[i] = nodes[i].ChildNodes.Item(2).InnerText.Trim().ToUpper();
            }
            if (certlist.Length != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the first two children of each match, trimmed but with case kept.
        /// </summary>
        public bool ParseXMLString(string XMLstring, string tagname, ref string[] fieldlist, ref string[] valuelist)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            XmlNodeList nodes;
            int i = 0;
            xmlDoc.LoadXml(XMLstring);
            nodes = xmlDoc.GetElementsByTagName(tagname);
            int count = nodes.Count;
            Array.Resize<string>(ref fieldlist, count);
            Array.Resize<string>(ref valuelist, count);
            i = 0;
            while (i <= nodes.Count - 1)
            {
                fieldlist[i] = nodes[i].ChildNodes.Item(0).InnerText.Trim();
                valuelist[i] = nodes[i].ChildNodes.Item(1).InnerText.Trim();
                i++;
            }
            if (fieldlist.Length != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only valuelist is filled, with each match's InnerXml so nested markup is kept, and each
        /// value is also written to the console; fieldlist is left as passed.
        /// </summary>
        public bool ParseXMLElement(string XMLstring, string tagname, ref string[] fieldlist, ref string[] valuelist)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(XMLstring);
            int count = xmlDoc.GetElementsByTagName(tagname).Count;
            Array.Resize<string>(ref valuelist, count);
            XmlNodeList nodes = xmlDoc.GetElementsByTagName(tagname);
            int i = 0;
            while (i < nodes.Count)
            {
                valuelist[i] = nodes[i].InnerXml;
                Console.WriteLine(nodes[i].InnerXml);
                i++;
            }
            if (valuelist.Length != 0)
            {
                return true;
            }
            return false;
        }
    }
}
