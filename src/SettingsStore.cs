/*
 * Keeps settings in memory as strings keyed by name, with typed getters that fall back to a
 * caller's default and setters that store the value as text. Load replaces the contents from a
 * file under the user's application data folder, reading one key and value per line split at the
 * first space. Save writes the same format back, so values round-trip as long as no key contains a
 * space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal class SettingsStore
{
    private Dictionary<string, string> _settings = new Dictionary<string, string>();

    #region Get Methods
    
    /// <summary>
    /// Gets an int value, returns the value provided if the value is not found
    /// </summary>
    public int GetInt(string key, int def)
    {
        // A stored value that is not an integer throws from Convert instead of returning the
        // default.
        if(_settings.ContainsKey(key))
        {
            return Convert.ToInt32(_settings[key]);
        }
        return def;
    }
    public bool GetBool(string key, bool def)
    {
        if (_settings.ContainsKey(key))
        {
            // Only the exact text True counts as true; any other stored value, such as true, gives
            // false rather than the default.
            if(_settings[key] == "True")
            {
                return true;
            }
            return false;
        }
        return def;
    }
    public string GetString(string key, string def)
    {
        if (_settings.ContainsKey(key))
        {
            return _settings[key];
        }
        return def;
    }
    public void SetInt(string key, int value)
    {
        SetValue(key, value.ToString());
    }
    #endregion

    #region Set Methods
    public void SetBool(string key, bool value)
    {
        if (value)
        {
            SetValue(key, "True");
        }
        else
        {
            SetValue(key, "False");
        }
    }
    /// <summary>
    /// Adds a new key or overwrites an existing one, so keys stay unique; a null key throws from
    /// the dictionary.
    /// </summary>
    public void SetValue(string key, string value)
    {
        if (_settings.ContainsKey(key))
        {
            _settings[key] = value;
        }
        else
        {
            _settings.Add(key, value);
        }
    }
    #endregion

    #region IO methods

    /// <summary>
    /// Reads all of the setting from disk
    /// </summary>
    public void Load()
    {
        // Clearing first means that settings missing from the file are dropped, not merged with
        // the current ones.
        _settings.Clear();
        string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        path += StringTable.Get(328279390);
        path += StringTable.Get(328279400);
        // OpenOrCreate makes an empty file when none exists, so a first run loads nothing; the
        // folder must already exist.
        FileStream stream = new FileStream(path, FileMode.OpenOrCreate);
        using (StreamReader read =
            new StreamReader(stream))
        {
            while (!read.EndOfStream)
            {
                string data = read.ReadLine();
                try
                {
                    // Lines without a space are ignored. For example, the line volume 5 stores the
                    // key volume with the value 5, and a repeated key later in the file overwrites
                    // the earlier value.
                    if (data.Contains(' '))
                    {
                        int spaceindex = data.IndexOf(' ');
                        string key = data.Substring(0, spaceindex).Trim();
                        string value = data.Substring(spaceindex).Trim();
                        SetValue(key, value);
                    }
                }
                catch (Exception e)
                {
                    // A line that fails is logged, and reading carries on with the next line.
                    AppLog.AppendLine(e.ToString());
                }
            }
        }
    }
    public void Save()
    {
        string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        path += StringTable.Get(328279390);
        path += StringTable.Get(328279400);
        // Create truncates any existing file, so the output holds exactly the current settings.
        FileStream stream = new FileStream(path, FileMode.Create);
        using (StreamWriter read =
            new StreamWriter(stream))
        {
            foreach (KeyValuePair<string, string> kp in _settings)
            {
                // Joins key and value with one space, which is where Load splits each line.
                read.WriteLine(kp.Key + " " + kp.Value);
            }
        }
    }
    #endregion
}
