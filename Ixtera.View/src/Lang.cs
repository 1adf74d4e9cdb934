using System;
using UnityEngine;

namespace Ixtera.View
{
    // The language the player picked for the game's words, kept between visits.
    public static class Lang
    {
        static readonly string[] Codes = { "en", "zh" };
        const string Key = "lang";

        public static string Current => Codes[Mathf.Clamp(PlayerPrefs.GetInt(Key, 0), 0, Codes.Length - 1)];

        public static void Set(string code)
        {
            int i = Array.IndexOf(Codes, code);
            if (i >= 0) PlayerPrefs.SetInt(Key, i);
        }
    }
}
