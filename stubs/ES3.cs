// Stand-in for the ES3 save library: a key/value store kept in files under
// Application.persistentDataPath, one "key<TAB>value" line a key, for the plain value types and
// arrays of them that the plug-in and the stand-in game save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class ES3
{
    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, string> data = Read(filePath);
        data[key] = ToText(value);
        Write(filePath, data);
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        return Read(filePath).TryGetValue(key, out string text) ? (T)FromText(text, typeof(T)) : defaultValue;
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        Dictionary<string, string> data = Read(filePath);
        if (data.Remove(key))
            Write(filePath, data);
    }

    public static bool FileExists(string filePath) => File.Exists(PathOf(filePath));

    public static void DeleteFile(string filePath) => File.Delete(PathOf(filePath));

    public static void CopyFile(string oldFilePath, string newFilePath) => File.Copy(PathOf(oldFilePath), PathOf(newFilePath), true);

    /// <summary>Copies the file to the same name with ".bac" after it.</summary>
    public static void CreateBackup(string filePath) => CopyFile(filePath, filePath + ".bac");

    private static string PathOf(string filePath) => Path.Combine(Application.persistentDataPath, filePath);

    private static Dictionary<string, string> Read(string filePath)
    {
        string path = PathOf(filePath);
        Dictionary<string, string> data = new Dictionary<string, string>();
        if (!File.Exists(path))
            return data;
        foreach (string line in File.ReadAllLines(path))
        {
            int tab = line.IndexOf('\t');
            if (tab > 0)
                data[line.Substring(0, tab)] = line.Substring(tab + 1);
        }
        return data;
    }

    private static void Write(string filePath, Dictionary<string, string> data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(PathOf(filePath))));
        File.WriteAllLines(PathOf(filePath), data.Select(p => p.Key + "\t" + p.Value));
    }

    // An array is its escaped elements joined by ','; a single value is the escaped value alone.
    private static string ToText(object value)
    {
        if (value is Array array)
            return string.Join(",", array.Cast<object>().Select(ToText));
        return Uri.EscapeDataString(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
    }

    private static object FromText(string text, Type type)
    {
        if (type.IsArray)
        {
            string[] parts = text.Length == 0 ? new string[0] : text.Split(',');
            Array array = Array.CreateInstance(type.GetElementType(), parts.Length);
            for (int i = 0; i < parts.Length; i++)
                array.SetValue(FromText(parts[i], type.GetElementType()), i);
            return array;
        }
        return Convert.ChangeType(Uri.UnescapeDataString(text), type, CultureInfo.InvariantCulture);
    }
}
