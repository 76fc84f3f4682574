/*
 * Loads ten named string tables for the selected locale and serves localized text from them
 * through static lookups. Init must run once to create the shared dictionary; UpdateTables then
 * requests every table asynchronously, and each completion stores its table and bumps a shared
 * counter. When the counter reaches TablesCount, the caller's callback runs first, then
 * OnLocalizationChanged. The getters read the dictionary directly, and most of them turn any
 * lookup failure into a visible placeholder string instead of throwing.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UI
{
    public static class LocalizationStrings
    {
        /// <summary>
        /// Raised once per finished UpdateTables, after the caller's own onComplete, so listeners
        /// can refresh text that is already showing.
        /// </summary>
        public static event Action OnLocalizationChanged;
        /// <summary>
        /// Maps a table name such as "UI" to its loaded table; it stays null until Init runs, and a
        /// name is missing until its load has completed.
        /// </summary>
        public static Dictionary<string, StringTable> currentTables;
        /// <summary>
        /// Counts table loads finished since the last UpdateTables call; UpdateTables resets it to
        /// zero.
        /// </summary>
        private static int _counter;
        private static LocaleIdentifier _currentLanguageIdentifier;
        /// <summary>
        /// Must equal the number of GetTableAsync requests in UpdateTables. With fewer requests the
        /// count is never reached and no notification fires.
        /// </summary>
        private const int TablesCount = 10;

        public static void Init()
        {
            // Must run before UpdateTables, whose completion handlers write into this dictionary.
            currentTables = new Dictionary<string, StringTable>();
        }

        /// <summary>
        /// Requests all ten tables at once. Their handlers may complete in any order, which is
        /// harmless because each one writes under its own name. The caller's callback runs only
        /// after all ten have reported back.
        /// </summary>
        public static void UpdateTables(Action onComplete = null)
        {
            // Remembers the locale that was selected when this refresh began.
            _currentLanguageIdentifier = LocalizationSettings.SelectedLocale.Identifier;
            // Resets the count so this round's ten completions can reach TablesCount again.
            _counter = 0;
            
            LocalizationSettings.StringDatabase.GetTableAsync("UI").Completed += (handle) => {
                // The table stays readable by name after this point, even before the other tables
                // have arrived.
                currentTables["UI"] = handle.Result;
                InvokeActionAfterAllLoads(onComplete); 
            };
            LocalizationSettings.StringDatabase.GetTableAsync("Missions").Completed += (handle) => {
                currentTables["Missions"] = handle.Result;
                InvokeActionAfterAllLoads(onComplete);
            };
            LocalizationSettings.StringDatabase.GetTableAsync("Hints").Completed += (handle) => {
                currentTables["Hints"] = handle.Result;
                InvokeActionAfterAllLoads(onComplete);
            };
            LocalizationSettings.StringDatabase.GetTableAsync("Buildings").Completed += (handle) => {
                currentTables["Buildings"] = handle.Result;
                InvokeActionAfterAllLoads(onComplete);
            };
            LocalizationSettings.StringDatabase.GetTableAsync("Units").Completed += (handle) => {
                currentTables["Units"] = handle.Result;
                InvokeActionAfterAllLoads(onComplete);
            };
            LocalizationSettings.StringDatabase.GetTableAsync("Environments").Completed += (handle) => {
                currentTables["Environments"] = handle.Result;
                InvokeActionAfterAllLoads(onComplete);
            };
            LocalizationSettings.StringDatabase.GetTableAsync("Diseases").Completed += (handle) => {
                currentTables["Diseases"] = handle.Result;
                InvokeActionAfterAllLoads(onComplete);
            };
            LocalizationSettings.StringDatabase.GetTableAsync("Researches").Completed += (handle) => {
                currentTables["Researches"] = handle.Result;
                InvokeActionAfterAllLoads(onComplete);
            };
            LocalizationSettings.StringDatabase.GetTableAsync("Tutorial").Completed += (handle) => {
                currentTables["Tutorial"] = handle.Result;
                InvokeActionAfterAllLoads(onComplete);
            };
            LocalizationSettings.StringDatabase.GetTableAsync("CutScenes").Completed += (handle) =>
            {
                currentTables["CutScenes"] = handle.Result;
                InvokeActionAfterAllLoads(onComplete);
            };
        }

        /// <summary>
        /// Called once from each table's completion handler. Only the call that brings the count to
        /// exactly TablesCount fires the callback, the event and the log.
        /// </summary>
        static void InvokeActionAfterAllLoads(Action action)
        {
            _counter++;
            if (_counter == TablesCount)
            {
                // The caller's callback runs before the global event, so the caller's own setup
                // finishes before any listener reacts.
                action?.Invoke();
                OnLocalizationChanged?.Invoke();
                Debug.Log("Localization changed to" + LocalizationSettings.SelectedLocale.Identifier);
            }
        }

        #region Localization Functions

        // UI strings functions
        public static string GetUIString(this string key)
        {
            // Any exception here falls into the catch: an unknown table name in the dictionary, a
            // missing entry, or a table not loaded yet. For a missing key "Play" the result is
            // "!!!Key not found!!! <Play>".
            try { return currentTables["UI"][key].Value; }
            catch(Exception)
            {
                Debug.Log("UI table has no key " + key);
                return "!!!Key not found!!! <" + key + ">";
            }
        }
        /// <summary>
        /// Formats the entry's text with args through GetLocalizedString. The catch also covers
        /// failures raised while formatting.
        /// </summary>
        public static string GetUIString(string key, params object[] args)
        {
            try { return currentTables["UI"][key].GetLocalizedString(args); }
            catch (Exception)
            {
                Debug.Log("UI table has no key " + key + " |args count " + args.Length);
                return "!!!Key not found!!! <" + key + ">";
            }
        }
        public static string GetUIString(LocalizedString localizedString)
        {
            // Looks the entry up by the reference's numeric KeyId and always searches the UI
            // table, whatever table the LocalizedString itself names.
            try { return currentTables["UI"][localizedString.TableEntryReference.KeyId].Value; }
            catch (Exception)
            {
                Debug.Log("UI table has no key " + localizedString.TableEntryReference.KeyId);
                return "!!!Key not found!!! <" + localizedString.TableEntryReference.KeyId + ">";
            }
        }

        // Missions strings functions
        public static string GetMissionsString(this string key)
        {
            try { return currentTables["Missions"][key].Value; }
            catch (Exception)
            {
                Debug.Log("Missions table has no key " + key);
                return "!!!Key not found!!! <" + key + ">";
            }
        }
        
        // Hints strings functions
        public static string GetHintsString(string key)
        {
            try { return currentTables["Hints"][key].Value; }
            catch (Exception)
            {
                Debug.Log("Hints table has no key " + key);
                return "!!!Key not found!!! <" + key + ">";
            }
        }
        public static string GetHintsString(string key, params object[] args)
        {
            try { return currentTables["Hints"][key].GetLocalizedString(args); }
            catch (Exception)
            {
                Debug.Log("Hints table has no key " + key + " |args count " + args.Length);
                return "!!!Key not found!!! <" + key + ">";
            }
        }

        // Objects strings functions
        public static string GetObjectString(string key)
        {
            // Searches Buildings, then Units, then Environments, and returns the first entry
            // found. If the same key exists in Buildings and Units, the Buildings text wins. This
            // overload has no try/catch, so if one of these three tables is not in the dictionary
            // yet, the dictionary lookup throws to the caller.
            var s = currentTables["Buildings"].GetEntry(key);
            if (null != s)
                return s.Value;
            s = currentTables["Units"].GetEntry(key);
            if (null != s)
                return s.Value;
            s = currentTables["Environments"].GetEntry(key);
            if (null != s)
                return s.Value;
            // Reached only when none of the three tables holds the key.
            Debug.Log("Object Tables has no key " + key);
            return "!!!Key not found!!! <" + key + ">";
        }
        public static string GetObjectString(string key, params object[] args)
        {
            try
            {
                // Uses the same search order as the overload without args. Here the try also
                // catches a table that has not loaded and any error raised while formatting.
                var s = currentTables["Buildings"].GetEntry(key);
                if (null != s)
                    return s.GetLocalizedString(args);
                s = currentTables["Units"].GetEntry(key);
                if (null != s)
                    return s.GetLocalizedString(args);
                s = currentTables["Environments"].GetEntry(key);
                if (null != s)
                    return s.GetLocalizedString(args);
                // Returns the same placeholder as the catch below but writes a different log line,
                // so the log shows whether the key was missing or an exception occurred.
                Debug.Log("Object Tables has no key " + key);
                return "!!!Key not found!!! <" + key + ">";
            }
            catch (Exception)
            {
                Debug.Log("Objects tables has no key " + key + " |args count " + args.Length);
                return "!!!Key not found!!! <" + key + ">";
            }
        }

        // Units strings functions
        public static string GetUnitsString(string key)
        {
            try { return currentTables["Units"][key].Value; }
            catch (Exception)
            {
                Debug.Log("Units table has no key " + key);
                return "!!!Key not found!!! <" + key + ">";
            }
        }

        // Researches strings functions
        public static string GetResearchesString(string key)
        {
            try { return currentTables["Researches"][key].Value; }
            catch (Exception)
            {
                Debug.Log("Researches table has no key " + key);
                return "!!!Key not found!!! <" + key + ">";
            }
        }
        
        // Diseases strings functions
        public static string GetDiseasesString(string key)
        {
            try { return currentTables["Diseases"][key].Value; }
            catch (Exception)
            {
                Debug.Log("Diseases table has no key " + key);
                return "!!!Key not found!!! <" + key + ">";
            }
        }
        
        // Tutorials strings functions
        public static string GetTutorialString(string key)
        {
            try { return currentTables["Tutorial"][key].Value; }
            catch (Exception)
            {
                Debug.Log("Tutorial table has no key " + key);
                return "!!!Key not found!!! <" + key + ">";
            }
        }
        
        // Cut scenes strings functions
        public static string GetCutScenesString(string key)
        {
            try { return currentTables["CutScenes"][key].Value; }
            catch (Exception)
            {
                Debug.Log("Cut Scenes table has no key " + key);
                return "!!!Key not found!!! <" + key + ">";
            }
        }
        #endregion
        
        
        // Universal Functions
        public static string GetStringAtTable(string tableKey, string key, params object[] args)
        {
            // Generic form of the per-table getters. The caller passes a table name, for example
            // GetStringAtTable("Hints", key). An unknown table name is caught like a missing key.
            try { return currentTables[tableKey][key].GetLocalizedString(args); }
            catch (Exception)
            {
                Debug.Log(tableKey + " table not exist or has no key " + key);
                return "!!!Key not found!!! <" + key + ">";
            }
        }

        public static string TryGetStringAtTable(string tableKey, string key, params object[] args)
        {
            // Catches a null or empty name before any dictionary access. No log is written, and
            // the message differs from the placeholder: with key "" and table "UI" it returns "Not
            // found key  or table UI".
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(tableKey))
            {
                return "Not found key " + key + " or table " + tableKey;
            }

            // Once both names are non-empty, this behaves like GetStringAtTable.
            try { return currentTables[tableKey][key].GetLocalizedString(args); }
            catch (Exception)
            {
                Debug.Log(tableKey + " table not exist or has no key " + key);
                return "!!!Key not found!!! <" + key + ">";
            }
        }
    }
}
