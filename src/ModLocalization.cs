/*
 * Looks up user-interface text by key in a built-in table of eight languages, picking the language
 * from a stored player preference. Get reads the preference through CurrentLanguageCode, reduces
 * it to a table key with GetLanguagePrefix, and falls back to English and then to the key itself.
 * GetTransportLabel routes internal transport labels through Get. The table is static, read-only
 * and built once, and nothing caches the chosen language.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace ConfigurableMachineOutputs;


internal static class ModLocalization
{
    /// <summary>
    /// Read again on every lookup, so a changed preference takes effect on the next call to Get.
    /// </summary>
    private const string LanguagePreferenceKey = "UserInterfaceLanguage";

    /// <summary>
    /// The outer dictionary ignores case on language codes, but inner tables are ordinal, so keys
    /// must match exactly in case. Every language here defines the same eleven keys; a key absent
    /// from one language falls back to English in Get.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> s_translations =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = new(StringComparer.Ordinal)
            {
                ["OutputRouting"] = "Output routing",
                ["ExpandOutputRouting"] = "[+] Output routing",
                ["CollapseOutputRouting"] = "[-] Output routing",
                ["ResetOutputRouting"] = "Reset output routing",
                ["EmptyOutputsWarning"] = "Empty machine outputs before changing routing",
                ["Pipe"] = "Pipe",
                ["Loose"] = "Loose",
                ["Flat"] = "Flat",
                ["Output"] = "Output",
                ["Unused"] = "Unused",
                ["Unknown"] = "Unknown"
            },
            ["de"] = new(StringComparer.Ordinal)
            {
                ["OutputRouting"] = "Ausgangszuordnung",
                ["ExpandOutputRouting"] = "[+] Ausgangszuordnung",
                ["CollapseOutputRouting"] = "[-] Ausgangszuordnung",
                ["ResetOutputRouting"] = "Ausgangszuordnung zurücksetzen",
                ["EmptyOutputsWarning"] = "Maschinenausgänge vor dem Ändern leeren",
                ["Pipe"] = "Rohr",
                ["Loose"] = "Schüttgut",
                ["Flat"] = "Flachförderer",
                ["Output"] = "Ausgang",
                ["Unused"] = "Ungenutzt",
                ["Unknown"] = "Unbekannt"
            },
            ["es"] = new(StringComparer.Ordinal)
            {
                ["OutputRouting"] = "Enrutamiento de salidas",
                ["ExpandOutputRouting"] = "[+] Enrutamiento de salidas",
                ["CollapseOutputRouting"] = "[-] Enrutamiento de salidas",
                ["ResetOutputRouting"] = "Restablecer enrutamiento",
                ["EmptyOutputsWarning"] = "Vacía las salidas antes de cambiar el enrutamiento",
                ["Pipe"] = "Tubería",
                ["Loose"] = "Granel",
                ["Flat"] = "Plano",
                ["Output"] = "Salida",
                ["Unused"] = "Sin usar",
                ["Unknown"] = "Desconocido"
            },
            ["fr"] = new(StringComparer.Ordinal)
            {
                ["OutputRouting"] = "Routage des sorties",
                ["ExpandOutputRouting"] = "[+] Routage des sorties",
                ["CollapseOutputRouting"] = "[-] Routage des sorties",
                ["ResetOutputRouting"] = "Réinitialiser le routage",
                ["EmptyOutputsWarning"] = "Videz les sorties avant de modifier le routage",
                ["Pipe"] = "Tuyau",
                ["Loose"] = "Vrac",
                ["Flat"] = "Plat",
                ["Output"] = "Sortie",
                ["Unused"] = "Inutilisé",
                ["Unknown"] = "Inconnu"
            },
            ["pt"] = new(StringComparer.Ordinal)
            {
                ["OutputRouting"] = "Roteamento de saídas",
                ["ExpandOutputRouting"] = "[+] Roteamento de saídas",
                ["CollapseOutputRouting"] = "[-] Roteamento de saídas",
                ["ResetOutputRouting"] = "Redefinir roteamento",
                ["EmptyOutputsWarning"] = "Esvazie as saídas antes de alterar o roteamento",
                ["Pipe"] = "Tubo",
                ["Loose"] = "Granel",
                ["Flat"] = "Plano",
                ["Output"] = "Saída",
                ["Unused"] = "Não utilizado",
                ["Unknown"] = "Desconhecido"
            },
            ["pl"] = new(StringComparer.Ordinal)
            {
                ["OutputRouting"] = "Trasowanie wyjść",
                ["ExpandOutputRouting"] = "[+] Trasowanie wyjść",
                ["CollapseOutputRouting"] = "[-] Trasowanie wyjść",
                ["ResetOutputRouting"] = "Zresetuj trasowanie wyjść",
                ["EmptyOutputsWarning"] = "Opróżnij wyjścia maszyny przed zmianą trasowania",
                ["Pipe"] = "Rura",
                ["Loose"] = "Sypkie",
                ["Flat"] = "Płaskie",
                ["Output"] = "Wyjście",
                ["Unused"] = "Nieużywane",
                ["Unknown"] = "Nieznane"
            },
            ["ru"] = new(StringComparer.Ordinal)
            {
                ["OutputRouting"] = "Маршрутизация выходов",
                ["ExpandOutputRouting"] = "[+] Маршрутизация выходов",
                ["CollapseOutputRouting"] = "[-] Маршрутизация выходов",
                ["ResetOutputRouting"] = "Сбросить маршрутизацию",
                ["EmptyOutputsWarning"] = "Освободите выходы машины перед изменением",
                ["Pipe"] = "Труба",
                ["Loose"] = "Сыпучий",
                ["Flat"] = "Плоский",
                ["Output"] = "Выход",
                ["Unused"] = "Не используется",
                ["Unknown"] = "Неизвестно"
            },
            ["zh"] = new(StringComparer.Ordinal)
            {
                ["OutputRouting"] = "输出路由",
                ["ExpandOutputRouting"] = "[+] 输出路由",
                ["CollapseOutputRouting"] = "[-] 输出路由",
                ["ResetOutputRouting"] = "重置输出路由",
                ["EmptyOutputsWarning"] = "更改路由前请清空机器输出",
                ["Pipe"] = "管道",
                ["Loose"] = "散装",
                ["Flat"] = "平板",
                ["Output"] = "输出",
                ["Unused"] = "未使用",
                ["Unknown"] = "未知"
            }
        };

    internal static string CurrentLanguageCode
    {
        get
        {
            try
            {
                // Returns the raw stored code, such as "de-DE", or "en-US" when nothing is stored.
                return PlayerPrefs.GetString(LanguagePreferenceKey, "en-US");
            }
            catch
            {
                // Any exception from reading the preference yields the English default, so this
                // property never throws.
                return "en-US";
            }
        }
    }

    /// <summary>
    /// Resolution order is the current language's table, then the English table, then the key
    /// itself. For example, preference "pl-PL" with key "Pipe" gives prefix "pl" and returns
    /// "Rura". An unknown key such as "Missing" is in neither table and comes back unchanged.
    /// </summary>
    internal static string Get(string key)
    {
        string languageCode = GetLanguagePrefix(CurrentLanguageCode);

        // GetLanguagePrefix only returns codes present in the table, so the first lookup finds a
        // table and only the key lookup can fail.
        if (s_translations.TryGetValue(languageCode, out Dictionary<string, string>? languageTexts) &&
            languageTexts.TryGetValue(key, out string? localizedText))
        {
            return localizedText;
        }

        // Indexing "en" directly cannot throw because "en" is a literal entry in the table.
        return s_translations["en"].TryGetValue(key, out string? englishText) ? englishText : key;
    }

    /// <summary>
    /// Only the exact, case-sensitive strings "Pipe", "Loose" and "Flat" get their own text. Any
    /// other label, including null, which falls to the discard pattern, gets the generic "Output"
    /// text.
    /// </summary>
    internal static string GetTransportLabel(string internalLabel)
    {
        return internalLabel switch
        {
            "Pipe" => Get("Pipe"),
            "Loose" => Get("Loose"),
            "Flat" => Get("Flat"),
            _ => Get("Output")
        };
    }

    /// <summary>
    /// Reduces a locale code to the lowercase part before the first '-' or '_'. For example,
    /// "pt_BR" gives "pt", and "ZH-Hans" gives "zh". Null, empty or blank input gives "en".
    /// </summary>
    private static string GetLanguagePrefix(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return "en";
        }

        int separatorIndex = languageCode.IndexOfAny(new[] { '-', '_' });
        // A separator at index 0 keeps the whole string, such as "-x". That string matches no
        // table, so it ends up as "en".
        string languagePrefix = separatorIndex > 0 ? languageCode.Substring(0, separatorIndex) : languageCode;
        languagePrefix = languagePrefix.ToLowerInvariant();

        // Unsupported languages, such as "ja", fall back to "en".
        return s_translations.ContainsKey(languagePrefix) ? languagePrefix : "en";
    }
}
