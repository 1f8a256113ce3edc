/*
 * Models instant-message tasks for XmlSerializer. Scalar fields become XML attributes, and a
 * container class wraps the whole list of tasks.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace NSEC.Core.PO
{
    [Serializable]
    public class IMTask
    {
        [XmlAttribute]
        public string id;
        [XmlAttribute]
        public string time;
        [XmlAttribute]
        public string sender;
        [XmlAttribute]
        public string title;
        [XmlAttribute]
        public string content;
        /// <summary>
        /// The two lists have no XmlAttribute, so XmlSerializer writes them as child elements; each
        /// starts empty, not null.
        /// </summary>
        public List<string> unread = new List<string>();
        public List<string> readed = new List<string>();
    }
    [Serializable]
    public class IMTasks
    {
        public List<IMTask> tasks = new List<IMTask>();
    }
}
