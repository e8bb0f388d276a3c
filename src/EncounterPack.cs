/*
 * Groups a list of encounters with pack metadata such as author, title and Steam ID.
 */
using System.Collections.Generic;
using System;

public class EncounterPack
{
    public string Author;
    public string Title;
    public string Description;
    public string FileName;
    public UInt64 steamID;
    public bool DontAddSelected;



    public List<Encounter_Holder> Encounters;


}
