/*
 * A Guid-keyed dictionary of mounted database status codes that reads and writes itself as XML
 * through IXmlSerializable. WriteXml emits one item element per entry, with the key and value each
 * wrapped in their own element and serialized by a separate XmlSerializer. ReadXml walks the same
 * item/key/value layout and adds each pair. The constructors pass straight to Dictionary,
 * including the protected one used by binary deserialization.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Collections;
using Melretro.SQLsafe.Shared.Service.Filter;
using Melretro.SQLsafe.Shared.Service;
using System.ServiceProcess;
using Melretro.SQLsafe.Shared;
using System.Runtime.Serialization;

namespace Core.BackupInfo
{
    /// <summary>
    ///   Collection of key/MountedDatabaseStatusCode for the UI to indicate to the User when changes to the Mounted Database status occurs within the backend.
    /// </summary>
    [Serializable()]
    public class VirtualDatabaseStatusCollection : Dictionary<Guid, MountedDatabaseStatusCode>, IXmlSerializable
    {
        public VirtualDatabaseStatusCollection() { }
        public VirtualDatabaseStatusCollection(IDictionary<Guid, MountedDatabaseStatusCode> dictionary) : base(dictionary) { }
        public VirtualDatabaseStatusCollection(IEqualityComparer<Guid> comparer) : base(comparer) { }
        public VirtualDatabaseStatusCollection(int capacity) : base(capacity) { }
        public VirtualDatabaseStatusCollection(IDictionary<Guid, MountedDatabaseStatusCode> dictionary, IEqualityComparer<Guid> comparer) : base(dictionary, comparer) { }
        public VirtualDatabaseStatusCollection(int capacity, IEqualityComparer<Guid> comparer) : base(capacity, comparer) { }
        protected VirtualDatabaseStatusCollection(SerializationInfo info, StreamingContext context) : base(info, context) { }

        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            // No schema is provided; serialization relies only on ReadXml and WriteXml.
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(Guid));
            XmlSerializer dictionarySerializer = new XmlSerializer(typeof(MountedDatabaseStatusCode));

            // Must be read before Read moves past the wrapper; a self-closing wrapper has no
            // content or end tag, so the method returns with nothing added.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            // Each pass consumes one complete item; MoveToContent skips whitespace so this check
            // sees either the next item or the wrapper's end tag.
            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                Guid key = (Guid)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                MountedDatabaseStatusCode value = (MountedDatabaseStatusCode)dictionarySerializer.Deserialize(reader);
                reader.ReadEndElement();

                // Add throws on a key already present, so XML with a duplicate key stops the read
                // with an exception.
                this.Add(key, value);

                reader.ReadEndElement();
                reader.MoveToContent();
            }
            // Consumes the wrapper's end tag so the reader is left just past this collection.
            reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(Guid));
            XmlSerializer dictionarySerializer = new XmlSerializer(typeof(MountedDatabaseStatusCode));

            // Only item elements are written; the surrounding wrapper comes from the caller, which
            // matches ReadXml reading past the wrapper itself.
            foreach (Guid key in Keys)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                dictionarySerializer.Serialize(writer, this[key]);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }

        #endregion
    }
}
