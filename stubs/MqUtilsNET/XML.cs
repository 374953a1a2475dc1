// Stand-in for the host product's MqUtilsNET ADO XML helpers: saves and loads a recordset in
// ADO's XML persistence format (an s:Schema of the columns, then one z:row per record in rs:data).
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ADODB;

namespace MqUtilsNET
{
    public static class XML
    {
        private const string NsS = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882";
        private const string NsDt = "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882";
        private const string NsRs = "urn:schemas-microsoft-com:rowset";
        private const string NsZ = "#RowsetSchema";

        public static void RecordsetToADOXML(Recordset recordset, string path)
        {
            var settings = new XmlWriterSettings { Indent = true };
            using (var stream = File.Create(path))
            using (XmlWriter w = XmlWriter.Create(stream, settings))
            {
                w.WriteStartElement("xml");
                w.WriteAttributeString("xmlns", "s", null, NsS);
                w.WriteAttributeString("xmlns", "dt", null, NsDt);
                w.WriteAttributeString("xmlns", "rs", null, NsRs);
                w.WriteAttributeString("xmlns", "z", null, NsZ);
                w.WriteStartElement("Schema", NsS);
                w.WriteAttributeString("id", "RowsetSchema");
                w.WriteStartElement("ElementType", NsS);
                w.WriteAttributeString("name", "row");
                w.WriteAttributeString("content", "eltOnly");
                var names = new List<string>();
                for (int i = 0; i < recordset.Fields.Count; i++)
                {
                    Field field = recordset.Fields[i];
                    string name = XmlConvert.EncodeLocalName(field.Name);
                    names.Add(name);
                    w.WriteStartElement("AttributeType", NsS);
                    w.WriteAttributeString("name", name);
                    if (name != field.Name) w.WriteAttributeString("name", NsRs, field.Name);
                    w.WriteAttributeString("number", NsRs, (i + 1).ToString());
                    w.WriteStartElement("datatype", NsS);
                    w.WriteAttributeString("type", NsDt, "string");
                    w.WriteAttributeString("maxLength", NsDt, field.DefinedSize.ToString());
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteStartElement("extends", NsS);
                w.WriteAttributeString("type", "rs:rowbase");
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteStartElement("data", NsRs);
                for (recordset.MoveFirst(); !recordset.EOF; recordset.MoveNext())
                {
                    w.WriteStartElement("row", NsZ);
                    for (int i = 0; i < names.Count; i++)
                    {
                        object value = recordset.Fields[i].Value;
                        if (value != null) w.WriteAttributeString(names[i], value.IfNull());
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndElement();
            }
        }

        public static Recordset ADOXMLToRecordset(string path)
        {
            var doc = new XmlDocument();
            using (var stream = File.OpenRead(path))
                doc.Load(stream);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("s", NsS);
            ns.AddNamespace("rs", NsRs);
            ns.AddNamespace("z", NsZ);
            Recordset recordset = new RecordsetClass();
            var names = new List<string>();
            foreach (XmlElement attr in doc.SelectNodes("//s:Schema/s:ElementType/s:AttributeType", ns))
            {
                names.Add(attr.GetAttribute("name"));
                string fieldName = attr.HasAttribute("name", NsRs) ? attr.GetAttribute("name", NsRs) : attr.GetAttribute("name");
                var datatype = attr.SelectSingleNode("s:datatype", ns) as XmlElement;
                int.TryParse(datatype?.GetAttribute("maxLength", NsDt), out int size);
                recordset.Fields.Append(fieldName, DataTypeEnum.adVarWChar, size, FieldAttributeEnum.adFldUnspecified, null);
            }
            recordset.Open(null, null, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
            foreach (XmlElement row in doc.SelectNodes("//rs:data/z:row", ns))
            {
                recordset.AddNew();
                for (int i = 0; i < names.Count; i++)
                    if (row.HasAttribute(names[i])) recordset.Fields[i].Value = row.GetAttribute(names[i]);
                recordset.Update();
            }
            recordset.MoveFirst();
            return recordset;
        }
    }
}
