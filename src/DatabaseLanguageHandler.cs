using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utils;

/// <summary>
/// One face expression of the database: the face and eyebrow clips (by Animancer state name) an
/// expression key such as "female_happy_face" stands for.
/// </summary>
[Serializable]
public class FacialEntry
{
    [Serializable]
    public class ExpressionData
    {
        public string name;
    }

    public string key;
    public ExpressionData faceData;
    public ExpressionData eyebrowData;
}

/// <summary>
/// Face expression database with one table per language (the avatar's gender), read from the
/// Resources JSON {"language": [FacialEntry, ...]}. Lookups use the active language's table and
/// then the default language's.
/// </summary>
public class DatabaseLanguageHandler : MonoBehaviour
{
    public static DatabaseLanguageHandler Instance { get; private set; }

    [SerializeField] private string databaseResource = "facial_expressions";
    [SerializeField] private string defaultLanguage = "unknown";

    private Dictionary<string, List<FacialEntry>> languages = new Dictionary<string, List<FacialEntry>>();
    private string activeLanguage;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        activeLanguage = defaultLanguage;

        TextAsset json = Resources.Load<TextAsset>(databaseResource);
        if (json == null)
        {
            CustomLogger.LogError(this, $"Facial expression database '{databaseResource}' not found in Resources!");
            return;
        }
        languages = JsonConvert.DeserializeObject<Dictionary<string, List<FacialEntry>>>(json.text) ?? languages;
    }

    public void SetActiveLanguage(string language)
    {
        if (string.IsNullOrEmpty(language) || !languages.ContainsKey(language))
        {
            CustomLogger.LogWarning(this, $"No facial expressions for language '{language}', using '{defaultLanguage}'.");
            language = defaultLanguage;
        }
        activeLanguage = language;
    }

    public FacialEntry GetFaceEntry(string key)
    {
        return Find(activeLanguage, key) ?? Find(defaultLanguage, key);
    }

    private FacialEntry Find(string language, string key)
    {
        if (language == null || !languages.TryGetValue(language, out List<FacialEntry> entries))
        {
            return null;
        }
        return entries.Find(e => e.key == key);
    }
}
