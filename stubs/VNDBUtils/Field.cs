// Stand-in for the host product's VNDBUtils field definitions.
using System;
using System.Collections.Generic;

namespace VNDBUtils
{
    public enum DataType { Text, Number, Date, ChoiceS, ChoiceM }

    public static class VNConstants
    {
        /// <summary>The ID of the built-in "no value" choice.</summary>
        public const int constNoValuaName = -1;
    }

    public class Field
    {
        public Field(int id, string name, string caption, DataType dataType = DataType.Text)
        {
            ID = id;
            Name = name;
            Caption = caption;
            DataType = dataType;
        }

        public int ID { get; }
        public string Name { get; }
        public string Caption { get; set; }
        public DataType DataType { get; set; }
        public string TableName { get; set; } = "tblDts";
        public int DataSetID { get; set; }
        /// <summary>The ID of the attachment folder group this field stores its files in.</summary>
        public string GID { get { return Name; } }
        public ChoiceValueCollection ChoiceValues { get; } = new ChoiceValueCollection();
    }

    public class ChoiceValue
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public List<string> Aliases { get; } = new List<string>();
    }

    public class ChoiceValueCollection : List<ChoiceValue>
    {
        /// <summary>The name of the first choice that has the given alias; "" and 0 when none has.</summary>
        public string FirstNameFromAlias(string alias, out int value)
        {
            ChoiceValue choice = Find(c => c.Aliases.Exists(a => string.Equals(a, alias, StringComparison.OrdinalIgnoreCase)));
            value = choice?.ID ?? 0;
            return choice?.Name ?? "";
        }
    }
}
