using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Story Builder's first screen: a row for each story file. A click on the row opens the file in
/// the node builder; its toggle puts the file's encounters in the game or takes them out, Delete removes
/// the file (after the are-you-sure), Publish sends it to the Workshop. A name typed in NewFileName
/// makes a new file and opens it.
/// </summary>
public class StoryFileSelector : MonoBehaviour
{
    public Button FilePref;
    public RectTransform FileRoot;
    public float FileSpace = 30f;
    public InputField NewFileName;
    public Text StatusText;

    private void Awake()
    {
        NewFileName.onEndEdit.AddListener(CreateFile);
    }

    private void OnEnable()
    {
        for (int i = FileRoot.childCount - 1; i >= 0; i--)
            FileRoot.GetChild(i).Recycle();
        int row = 0;
        foreach (EncounterPack pack in EncounterDatabase.Instance.FileSystem.Values)
        {
            EncounterPack file = pack;
            Button button = FilePref.Spawn();
            button.transform.SetParent(FileRoot, false);
            button.transform.localPosition = new Vector3(0, -FileSpace * row++);
            button.name = file.FileName;
            button.GetComponent<Text>().text = file.FileName;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Open(file.FileName));

            Toggle inGame = button.GetComponentInChildren<Toggle>();
            inGame.onValueChanged = new Toggle.ToggleEvent();
            inGame.isOn = EncounterDatabase.Instance.EncounterPackIsInGame(file);
            inGame.onValueChanged.AddListener(isOn => EncounterDatabase.Instance.SetEncounterPackAvaible(file, isOn));

            Button delete = button.transform.GetChild(1).GetComponent<Button>();
            delete.onClick = new Button.ButtonClickedEvent();
            delete.onClick.AddListener(() => Singleton<StoryBuilderMasterHandle>.Instance.AreYouSureHandle.AreYouSure(yes =>
            {
                if (yes)
                    DeleteFile(file);
            }, "Do you want to delete " + file.FileName + "?"));

            Button publish = button.transform.GetChild(2).GetComponent<Button>();
            publish.onClick = new Button.ButtonClickedEvent();
            publish.onClick.AddListener(() => Publish(file));
        }
    }

    private void Open(string fileName)
    {
        gameObject.SetActive(false);
        Singleton<StoryBuilderMasterHandle>.Instance.NodeBuilderScene.LoadAndShowFile(fileName);
    }

    private void CreateFile(string fileName)
    {
        fileName = fileName.Trim();
        if (fileName == string.Empty || EncounterDatabase.Instance.FileSystem.ContainsKey(fileName))
            return;
        var pack = new EncounterPack();
        pack.Author = SteamHandle.PlayerName;
        pack.FileName = fileName;
        pack.Encounters = new List<Encounter_Holder>();
        EncounterDatabase.Instance.FileSystem.Add(fileName, pack);
        NewFileName.text = string.Empty;
        Open(fileName);
    }

    /// <summary>
    /// The file's encounters leave the game with it; a copy stays in the trash folder.
    /// </summary>
    private void DeleteFile(EncounterPack file)
    {
        EncounterDatabase.Instance.RemoveEncounterPackFromGame(file);
        EncounterDatabase.Instance.DeleteFile(file.FileName);
        OnEnable();
    }

    /// <summary>
    /// Publishing goes through Steam: without it (as with every Workshop call) nothing is sent.
    /// </summary>
    private void Publish(EncounterPack file)
    {
        if (!SteamHandle.SteamConnected)
        {
            StatusText.text = "Steam is offline: " + file.FileName + " cannot be published to the Workshop.";
            return;
        }
        Singleton<SteamHandle>.Instance.SendWorkshop(file, string.Empty, null, result =>
        {
            StatusText.text = result == EResult.k_EResultOK ? file.FileName + " is published." : "Publishing " + file.FileName + " failed: " + result;
        });
    }
}
