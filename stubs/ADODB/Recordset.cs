// Stand-in for ADODB (Microsoft ActiveX Data Objects), which needs COM: an in-memory,
// disconnected recordset. Fields are appended before Open; AddNew adds a row and moves to it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ADODB
{
    public enum CursorLocationEnum { adUseClient = 3 }
    public enum CursorTypeEnum { adOpenUnspecified = -1, adOpenKeyset = 1 }
    public enum LockTypeEnum { adLockUnspecified = -1, adLockOptimistic = 3 }
    public enum DataTypeEnum { adVarWChar = 202 }
    public enum FieldAttributeEnum { adFldUnspecified = -1 }

    public class Field
    {
        private readonly Recordset _recordset;
        private readonly int _index;

        internal Field(Recordset recordset, int index, string name, DataTypeEnum type, int definedSize)
        {
            _recordset = recordset;
            _index = index;
            Name = name;
            Type = type;
            DefinedSize = definedSize;
        }

        public string Name { get; }
        public DataTypeEnum Type { get; }
        public int DefinedSize { get; }

        /// <summary>The value of this field in the current row.</summary>
        public object Value
        {
            get { return _recordset.CurrentRow()[_index]; }
            set { _recordset.CurrentRow()[_index] = value; }
        }
    }

    public class Fields : IEnumerable
    {
        private readonly Recordset _recordset;
        private readonly List<Field> _fields = new List<Field>();

        internal Fields(Recordset recordset)
        {
            _recordset = recordset;
        }

        public int Count { get { return _fields.Count; } }

        public Field this[string name]
        {
            get
            {
                int index = IndexOf(name);
                if (index < 0) throw new IndexOutOfRangeException("Item cannot be found in the collection: " + name);
                return _fields[index];
            }
        }

        public Field this[int index] { get { return _fields[index]; } }

        /// <summary>Field names are matched without regard to case, as in ADO.</summary>
        public int IndexOf(string name)
        {
            return _fields.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void Append(string name, DataTypeEnum type, int definedSize, FieldAttributeEnum attrib, object fieldValue)
        {
            if (_recordset.IsOpen) throw new InvalidOperationException("Fields cannot be appended to an open recordset.");
            if (IndexOf(name) >= 0) throw new ArgumentException("A field named " + name + " already exists.");
            _fields.Add(new Field(_recordset, _fields.Count, name, type, definedSize));
        }

        public IEnumerator GetEnumerator()
        {
            return _fields.GetEnumerator();
        }
    }

    public class Recordset
    {
        private readonly List<object[]> _rows = new List<object[]>();
        private int _position;

        public Recordset()
        {
            Fields = new Fields(this);
        }

        public Fields Fields { get; }
        public object ActiveConnection { get; set; }
        public CursorLocationEnum CursorLocation { get; set; }
        public CursorTypeEnum CursorType { get; set; }
        public LockTypeEnum LockType { get; set; }
        internal bool IsOpen { get; private set; }

        public int RecordCount { get { return _rows.Count; } }
        public bool EOF { get { return _position >= _rows.Count; } }

        /// <summary>
        /// This stub ignores every argument and only marks the recordset open at the first row,
        /// keeping any rows it already holds. ADO's Open with a source and a connection would run
        /// that source.
        /// </summary>
        public void Open(object source, object activeConnection, CursorTypeEnum cursorType, LockTypeEnum lockType, int options)
        {
            IsOpen = true;
            _position = 0;
        }

        public void AddNew()
        {
            _rows.Add(new object[Fields.Count]);
            _position = _rows.Count - 1;
        }

        /// <summary>Commits the current row; in memory the values are already in place.</summary>
        public void Update()
        {
            CurrentRow();
        }

        public void MoveFirst()
        {
            _position = 0;
        }

        /// <summary>
        /// At EOF this stub leaves the position unchanged, whereas ADO raises an error when
        /// MoveNext is called with EOF already true.
        /// </summary>
        public void MoveNext()
        {
            if (!EOF) _position++;
        }

        public void Close()
        {
            IsOpen = false;
        }

        internal object[] CurrentRow()
        {
            if (!IsOpen) throw new InvalidOperationException("The recordset is not open.");
            if (EOF) throw new InvalidOperationException("Either BOF or EOF is true, or the current record has been deleted.");
            return _rows[_position];
        }
    }

    public class RecordsetClass : Recordset
    {
    }
}
