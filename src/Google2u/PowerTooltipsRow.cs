using System;
using UnityEngine;

namespace Google2u {
[Serializable]
public class PowerTooltipsRow : IGoogle2uRow {
	public string _GoogleFu_ID;
	public string _PowerName;
	public string _English;

	/// <summary>
	/// PowerName and English are trimmed, but the ID is kept as passed. A null argument for either
	/// makes Trim throw.
	/// </summary>
	public PowerTooltipsRow(string __GoogleFu_ID, string __PowerName, string __English) {
		this._GoogleFu_ID = __GoogleFu_ID;
		this._PowerName = __PowerName.Trim();
		this._English = __English.Trim();
	}

	/// <summary>
	/// Counts only the two indexed columns; the ID is not reachable by index or by column name.
	/// </summary>
	public int Length
	{
		get { return 2; }
	}
	/// <summary>
	/// Return the data for a column at the given index.
	/// </summary>
	public string this[int i] {
		get {
			return GetStringDataByIndex(i);
		}
	}
	/// <summary>
	/// Return the data for a column at the given index.
	/// </summary>
	public string GetStringDataByIndex(int index) {
		string returnValue = string.Empty;

		// 0 is PowerName and 1 is English. An out-of-range index returns an empty string.
		switch(index) {

			case 0:
				returnValue = _PowerName.ToString();
				break;
			case 1:
				returnValue = _English.ToString();
				break;

		}

		return returnValue;
	}

	/// <summary>
	/// Return the data for a column with the given ID.
	/// </summary>
	public string GetStringData(string colID) {
		string returnValue = string.Empty;

		// Column names match exactly, including case.
		switch(colID) {

			case "PowerName":
				returnValue = _PowerName.ToString();
				break;
			case "English":
				returnValue = _English.ToString();
				break;

		}

		return returnValue;
	}

	public override string ToString()
	{
		string outp = string.Empty;
		outp += "{PowerName : " + _PowerName.ToString() + "} ";
		outp += "{English : " + _English.ToString() + "} ";
		return outp;
	}
}
}
