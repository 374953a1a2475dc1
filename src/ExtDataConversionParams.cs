using System;
using System.Collections.Generic;

namespace RecordImporter
{
    /// <summary>
    /// Where Converter.ConvertToXML writes its file, and the extra columns it adds to the recordset.
    /// </summary>
    public class ExtDataConversionParams
    {
        public IList<String> AdditionalFields { get; set; }

        public string OutputFolderPath { get; set; }

        public string OutputFileName { get; set; }
    }
}
