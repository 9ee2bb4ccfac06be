/*
 * Fits table, field and index names into a 30-character limit and converts their characters with
 * CaltatraCharSetConverter. It also maps spatial relations to the string-table names the command
 * builder puts in where clauses. Names that are too long are cut and given a random five-digit
 * number. Index names keep a known two-letter suffix, or gain one if they have none. Because of
 * the random number, repeated calls on the same long name can give different results.
 */
using System;
using System.Text;
using TelveLia.Core.Data;
using TelveLia.Core.Geometry;
using TelveLia.Core.Utility;
using Queries;

namespace TelveLia.Driver.Pg
{
    public static class CaltatraPgConverter
    {
        #region fields
        public const int TableNameLength = 30;
        public const int FieldNameLength = 30;
        public const int IndexNameLength = 30;

        #endregion

        #region public methods

        /// <summary>
        /// Registers the code-page encoding provider once per process, so code-page encodings can
        /// be looked up through Encoding.GetEncoding on .NET Core and later.
        /// </summary>
        static CaltatraPgConverter()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        public enum ConvertType
        {
            Table,
            Field,
            Index,
        }
        /// <summary>
        /// Shortens the name first, then converts its characters; a name already within the limit
        /// was converted once inside ConvertLength.
        /// </summary>
        public static string ConvertAll(string value, ConvertType type)
        {
            return ConvertChar(ConvertLength(value, type));
        }
        public static string ConvertLength(string value, ConvertType type)
        {
            // The length test uses the untrimmed value, but the cut below trims first; if the
            // trimmed value is shorter than the cut length, Substring throws.
            if (IsValidName(value, type))
                return ConvertChar(value);
            int convertedLength = GetMaxLength(type);

            //for index
            string extension = null;
            if (type == ConvertType.Index)
            {
                // Suffixes are tried in enum order (ct, cu, cv, cw), and the first one that ends
                // the name wins.
                foreach (IndexSuffix extName in Enum.GetValues(typeof(IndexSuffix)))
                {
                    if (value.EndsWith(extName.ToString()))
                    {
                        extension = extName.ToString();
                        break;
                    }
                }
            }

            int randNumber = CaltatraRandom.RandomNumber(10000, 99999);
            string result = string.Empty;
            if (extension == null)
            {
                // The cut leaves room for the digits plus one character; for example, a
                // 40-character table name keeps its first 24 characters, followed by the
                // string-table separator and five digits.
                result = value.Trim().Substring(0, convertedLength - (randNumber.ToString().Length + 1));
                if (type == ConvertType.Index)
                {
                    // An index name with no known suffix loses two more characters and gains cw,
                    // so a 40-character index name keeps 22 characters.
                    result = result.Substring(0, result.Length - IndexSuffix.cw.ToString().Length);
                }
                result = result + StringTable.GetString9() + randNumber.ToString();
                if (type == ConvertType.Index)
                {
                    result = result + IndexSuffix.cw.ToString();
                }
            }
            else
            {
                // A matched suffix is not removed before the cut; the first 22 characters stay,
                // and the suffix is added again at the end.
                result = value.Trim().Substring(0, convertedLength - (randNumber.ToString().Length + 1) - extension.Length);
                result = result + StringTable.GetString9() + randNumber.ToString();
                result = result + extension;
            }
            return result;
        }
        public static string ConvertChar(string value)
        {
            return CaltatraCharSetConverter.UtfToIso(value, false);
        }
        public static string ToSTMask(CaltatraSpatialRelation mask)
        {
            switch (mask)
            {
                case CaltatraSpatialRelation.Intersects:
                    return StringTable.GetString10();
                case CaltatraSpatialRelation.Within:
                    return StringTable.GetString11();
                case CaltatraSpatialRelation.Contains:
                    return StringTable.GetString12();
                case CaltatraSpatialRelation.Overlaps:
                    return StringTable.GetString13();
                case CaltatraSpatialRelation.Crosses:
                    return StringTable.GetString14();
                case CaltatraSpatialRelation.Touches:
                    return StringTable.GetString15();
                case CaltatraSpatialRelation.Equals:
                    return StringTable.GetString16();
                case CaltatraSpatialRelation.Disjoint:
                    return StringTable.GetString17();
                // Unmapped relations give null, which makes the command builder skip that filter.
                default:
                    return null;
            }
        }
        #endregion
        #region private methods
        private static int GetMaxLength(ConvertType type)
        {
            switch (type)
            {
                case ConvertType.Table:
                    return TableNameLength;
                case ConvertType.Field:
                    return FieldNameLength;
                case ConvertType.Index:
                    return IndexNameLength;
                default:
                    return 0;
            }
        }

        private static bool IsValidName(string value, ConvertType type)
        {
            int maxLength = GetMaxLength(type);
            // Unknown types get a maximum length of 0 and are always reported as not valid.
            if (maxLength == 0)
                return false;
            if (value.Length <= maxLength)
                return true;
            return false;
        }

        private enum IndexSuffix
        {
            ct, cu, cv, cw
        }
        #endregion
    }
}
