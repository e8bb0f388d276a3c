/*
 * Holds one parsed spreadsheet row of inhabitant data: pack IDs, difficulty, trait count and seven
 * character columns. The constructor takes every cell as a string, splits the pipe-separated pack
 * list and parses the two integers. It logs errors rather than throwing on bad numbers. The other
 * members read values back as strings, either by column index or by header name, through the
 * IGoogle2uRow members.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

namespace Google2u
{
    [Serializable]
    public class InhabitantsRow : IGoogle2uRow 
    {
        public string _GoogleFu_ID;

        public List<string> _Pack_ID = new List<string>();

        public int _Difficulty;

        public int _No_of_Traits;

        public string _Character1;

        public string _Character2;

        public string _Character3;

        public string _Character4;

        public string _Character5;

        public string _Character6;

        public string _Character7;

        public InhabitantsRow(string __GoogleFu_ID, string __Pack_ID, string __Difficulty, string __No_of_Traits , string __Character1 
, string __Character2 , string __Character3 , string __Character4 , string __Character5 , string __Character6 , string __Character7 )
        {
            _GoogleFu_ID = (__GoogleFu_ID);
            // Splits on '|', drops empty pieces and trims the rest. For example, "p1| p2||p3"
            // becomes ["p1","p2","p3"].
            string[] Pack_IDStrs = __Pack_ID.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            for (int Pack_IDIndex = 0; Pack_IDIndex < Pack_IDStrs.Length; ++Pack_IDIndex)
            {
                _Pack_ID.Add(Pack_IDStrs[Pack_IDIndex].Trim());
            }
            int _DifficultyParsedValue;
            // NumberStyles.Any with the invariant culture accepts surrounding whitespace, signs
            // and thousands separators such as "1,000". On failure the field keeps its default of
            // 0.
            if (int.TryParse(__Difficulty, NumberStyles.Any, CultureInfo.InvariantCulture, out _DifficultyParsedValue)) {
                _Difficulty = _DifficultyParsedValue;
            }
            else {
                UnityEngine.Debug.LogError("Failed To Convert _Difficulty string: " + __Difficulty + " to int");
            }

            int _No_of_TraitsParsedValue;
            // Same rule as Difficulty: an unparsable trait count is logged and left at 0.
            if (int.TryParse(__No_of_Traits, NumberStyles.Any, CultureInfo.InvariantCulture, out _No_of_TraitsParsedValue)) {
                _No_of_Traits = _No_of_TraitsParsedValue;
            }
            else {
                UnityEngine.Debug.LogError("Failed To Convert _No_of_Traits string: " + __No_of_Traits + " to int");
            }
            // Character cells are stored with surrounding whitespace removed.
            _Character1 = (__Character1).Trim();
            _Character2 = (__Character2).Trim();
            _Character3 = (__Character3).Trim();
            _Character4 = (__Character4).Trim();
            _Character5 = (__Character5).Trim();
            _Character6 = (__Character6).Trim();
            _Character7 = (__Character7).Trim();
        }

        /// <summary>
        /// Counts the ten data columns that GetStringDataByIndex serves, indices 0 to 9. The row ID
        /// is not among them.
        /// </summary>
        public int Length
        {
            get { return 10;}
        }

        public string this[int i]
        {
            get { return GetStringDataByIndex(i); }
        }

        public string GetStringDataByIndex(int index)
        {
            // Any index outside 0 to 9 falls through the switch and yields an empty string.
            string retValue = string.Empty;

            switch(index)
            {
                case 0:
                    // Rejoins the pack IDs with '|', so the input "p1| p2||p3" comes back as
                    // "p1|p2|p3".
                    retValue = string.Join("|", _Pack_ID.ToArray());
                    break;
                case 1:
                    retValue = _Difficulty.ToString();
                    break;
                case 2:
                    retValue = _No_of_Traits.ToString();
                    break;
                case 3:
                    retValue = _Character1.ToString();
                    break;
                case 4:
                    retValue = _Character2.ToString();
                    break;
                case 5:
                    retValue = _Character3.ToString();
                    break;
                case 6:
                    retValue = _Character4.ToString();
                    break;
                case 7:
                    retValue = _Character5.ToString();
                    break;
                case 8:
                    retValue = _Character6.ToString();
                    break;
                case 9:
                    retValue = _Character7.ToString();
                    break;
            }

            return retValue;
        }

        public string GetStringData(string colID)
        {
            // A column name not listed below returns an empty string.
            string retValue = string.Empty;

            switch(colID)
            {
                case "Pack_ID":
                    retValue = string.Join("|", _Pack_ID.ToArray());
                    break;
                // The difficulty value answers only to this header literal, so a lookup of
                // "Difficulty" returns empty.
                case "难度":
                    retValue = _Difficulty.ToString();
                    break;
                case "No_of_Traits":
                    retValue = _No_of_Traits.ToString();
                    break;
                case "Character1":
                    retValue = _Character1.ToString();
                    break;
                case "Character2":
                    retValue = _Character2.ToString();
                    break;
                case "Character3":
                    retValue = _Character3.ToString();
                    break;
                case "Character4":
                    retValue = _Character4.ToString();
                    break;
                case "Character5":
                    retValue = _Character5.ToString();
                    break;
                case "Character6":
                    retValue = _Character6.ToString();
                    break;
                case "Character7":
                    retValue = _Character7.ToString();
                    break;
            }

            return retValue;
        }

        public override string ToString()
        {
            // Produces a "{Name : value} " pair for each of the ten data columns, ending with a
            // trailing space. The row ID is left out.
            var retValue = string.Empty;
            retValue += "{Pack_ID : " + string.Join("|", _Pack_ID.ToArray()) + "} ";
            retValue += "{Difficulty : " + _Difficulty.ToString () + "} ";
            retValue += "{No_of_Traits : " + _No_of_Traits.ToString () + "} ";
            retValue += "{Character1 : " + _Character1.ToString () + "} ";
            retValue += "{Character2 : " + _Character2.ToString () + "} ";
            retValue += "{Character3 : " + _Character3.ToString () + "} ";
            retValue += "{Character4 : " + _Character4.ToString () + "} ";
            retValue += "{Character5 : " + _Character5.ToString () + "} ";
            retValue += "{Character6 : " + _Character6.ToString () + "} ";
            retValue += "{Character7 : " + _Character7.ToString () + "} ";
            return retValue;
        }
    }
}
