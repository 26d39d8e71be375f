/*
 * Every reader goes through GetValueString, which turns a missing column or a null cell into "",
 * so the int and bool readers only ever parse text, and text that does not parse gives the default
 * (0 unless one is passed) or false.
 */
using System;
using System.Data;

namespace LumiSoft.SIP.UA
{
    /// <summary>
    /// Reads settings values from a row; an empty or missing value gives the default.
    /// </summary>
    public class DataUtils
    {
        public static string GetValueString(DataRow dr, string columnName)
        {
            if (dr.Table.Columns.Contains(columnName) && !dr.IsNull(columnName))
            {
                return dr[columnName].ToString();
            }
            return "";
        }

        public static int GetValueInt(DataRow dr, string columnName)
        {
            return GetValueInt(dr, columnName, 0);
        }

        public static int GetValueInt(DataRow dr, string columnName, int defaultValue)
        {
            int value;
            return int.TryParse(GetValueString(dr, columnName), out value) ? value : defaultValue;
        }

        public static bool GetValueBool(DataRow dr, string columnName)
        {
            bool value;
            // Only "true" or "false", in any letter case, parse, so a cell holding "1" or "yes"
            // reads as false.
            return bool.TryParse(GetValueString(dr, columnName), out value) && value;
        }
    }
}
