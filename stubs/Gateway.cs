// Stand-in for the ERP's COM gateway, which RGS finds by its registered ProgID and late-binds to
// read the login record and the purchase order. It holds just the members RGS calls and reads each
// table from TABLE.json, an array of objects, in the folder given to setpath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace FendaRix.Stubs
{
    [ComVisible(true)]
    [ProgId("IBSGateway9.Gateway")]
    public class Gateway
    {
        #region Fields
        private readonly Dictionary<string, Cursor> _tables = new Dictionary<string, Cursor>(StringComparer.OrdinalIgnoreCase);
        private string _path = string.Empty;
        private string _filter;
        private Cursor _selected;
        #endregion Fields

        public string LASTERRORMESSAGE { get; private set; } = string.Empty;

        public void setpath(string folder)
        {
            _path = folder;
        }

        /// <summary>
        /// Above 0 on success; 0, with LASTERRORMESSAGE set, when the data folder does not exist.
        /// </summary>
        public int login(string company)
        {
            if (Directory.Exists(_path)) return 1;
            LASTERRORMESSAGE = $"The data folder {_path} of {company} does not exist";
            return 0;
        }

        public void Open(string table, string alias)
        {
            string text = File.ReadAllText(Path.Combine(_path, table + ".json"));
            _tables[alias] = new Cursor() { Rows = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(text) };
        }

        /// <summary>
        /// Makes alias the current table, on its first row among those the filter set last lets
        /// through.
        /// </summary>
        public void Select(string alias)
        {
            _selected = _tables[alias];
            _selected.Visible = _selected.Rows.Where(row => _filter == null || Matches(row, _filter)).ToList();
            _selected.Position = 0;
            _filter = null;
        }

        /// <summary>
        /// For field='value': 1, standing on the first matching row; else 0 with LASTERRORMESSAGE
        /// set.
        /// </summary>
        public int Locate(string expression)
        {
            int found = _selected.Visible.FindIndex(row => Matches(row, expression));
            if (found < 0)
            {
                LASTERRORMESSAGE = $"No record where {expression}";
                return 0;
            }
            _selected.Position = found;
            return 1;
        }

        public object Get(string field)
        {
            return _selected.Visible[_selected.Position][field];
        }

        /// <summary>
        /// For field=value: limits the rows that the next Select and Skip visit.
        /// </summary>
        public void SetFilter(string expression)
        {
            _filter = expression;
        }

        public bool isEOF()
        {
            return _selected.Position >= _selected.Visible.Count;
        }

        public void Skip(string alias)
        {
            _tables[alias].Position++;
        }

        public void Close(string alias)
        {
            _tables.Remove(alias);
        }

        private static bool Matches(Dictionary<string, object> row, string expression)
        {
            int equals = expression.IndexOf('=');
            string field = expression.Substring(0, equals).Trim();
            string value = expression.Substring(equals + 1).Trim().Trim('\'');
            return row.TryGetValue(field, out object cell) && Convert.ToString(cell, CultureInfo.InvariantCulture) == value;
        }

        private class Cursor
        {
            public List<Dictionary<string, object>> Rows { get; set; }
            public List<Dictionary<string, object>> Visible { get; set; } = new List<Dictionary<string, object>>();
            public int Position { get; set; }
        }
    }
}
