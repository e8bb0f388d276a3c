using System;
using UnityEngine;

namespace Google2u {
[Serializable]
public class ObjectTypesRow : IGoogle2uRow {
	public string _GoogleFu_ID;
	public string _Type;
	public string _Objects;

	/// <summary>
	/// Type and Objects are trimmed, but the ID is kept exactly as passed. A null Type or Objects
	/// makes Trim throw.
	/// </summary>
	public ObjectTypesRow(string __GoogleFu_ID, string __Type, string __Objects) {
		this._GoogleFu_ID = __GoogleFu_ID;
		this._Type = __Type.Trim();
		this._Objects = __Objects.Trim();
	}

	/// <summary>
	/// Counts only the Type and Objects columns; the ID column is not reachable by index or by
	/// name.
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

		// 0 is Type and 1 is Objects. Any other index returns an empty string instead of throwing.
		switch(index) {

			case 0:
				returnValue = _Type.ToString();
				break;
			case 1:
				returnValue = _Objects.ToString();
				break;

		}

		return returnValue;
	}

	/// <summary>
	/// Return the data for a column with the given ID.
	/// </summary>
	public string GetStringData(string colID) {
		string returnValue = string.Empty;

		// Names must match exactly, including case. An unknown name returns an empty string.
		switch(colID) {

			case "Type":
				returnValue = _Type.ToString();
				break;
			case "Objects":
				returnValue = _Objects.ToString();
				break;

		}

		return returnValue;
	}

	public override string ToString()
	{
		string outp = string.Empty;
		outp += "{Type : " + _Type.ToString() + "} ";
		outp += "{Objects : " + _Objects.ToString() + "} ";
		return outp;
	}
}
}
