/*
 * Describes switchable settings as Tweak records: IsOn reads the current state and Set applies a
 * new one, and Apply finds a tweak by Id. The only entry toggles the DiscontinueEOS value, and
 * when switching on it also passes task actions to Catalog.ApplyAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace ZenmeNex
{
    public sealed class Tweak
    {
        public string Id;
        public string Title;
        public string Detail;
        public Func<bool> IsOn;
        public Action<bool> Set;
    }

    // Настройки вкладки «Настройки»; каждую можно вернуть тем же переключателем.
    public static class Tweaks
    {
        const string Eos = @"SOFTWARE\Microsoft\Windows\CurrentVersion\EOSNotify";

        public static readonly List<Tweak> All = new List<Tweak>
        {
            new Tweak
            {
                // IsOn reads only the HKCU value: a missing key gives null and a missing value the
                // default 0, and both read as off.
                Id = "eos", Title = "Не показывать «Windows 7 не поддерживается»",
                Detail = "Напоминание Microsoft о конце поддержки, которое выскакивает на весь экран",
                IsOn = () => Convert.ToInt32(Registry.GetValue(@"HKEY_CURRENT_USER\" + Eos, "DiscontinueEOS", 0) ?? 0) == 1,
                Set = SetEos
            },
        };

        /// <summary>
        /// An unknown id makes First throw InvalidOperationException.
        /// </summary>
        public static void Apply(string id, bool on) { All.First(t => t.Id == id).Set(on); }

        static void SetEos(bool on)
        {
            // Actions are the "verb|…" strings Catalog.ApplyAction takes; the value goes to both
            // HKCU and HKLM, and the task actions are added only when switching on.
            var acts = new List<string> { "reg|HKCU\\" + Eos + "|DiscontinueEOS|dword|" + (on ? 1 : 0), "reg|HKLM\\" + Eos + "|DiscontinueEOS|dword|" + (on ? 1 : 0) };
            if (on) acts.AddRange(new[] { @"task|\Microsoft\Windows\Setup\EOSNotify", @"task|\Microsoft\Windows\Setup\EOSNotify2" });
            // Каждая часть — отдельно: неудача одной не отменяет остальные.
            foreach (string act in acts)
                try { Catalog.ApplyAction(act); }
                catch (Exception ex) { Checks.Log("EOSNotify " + act + ": " + ex.Message); }
            Checks.Log("напоминание EOS " + (on ? "отключено" : "включено обратно"));
        }
    }
}
