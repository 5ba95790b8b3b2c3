using System;
using System.Drawing;

namespace ExcelAddIn1
{
    /// <summary>
    /// The colour of each snip kind. Text, Error, Tick, Table and Sum come from the settings that
    /// SettingsForm saves as HTML strings (TextSnipColor .. SumSnipColor); a blank or unreadable
    /// setting gives the built-in default. Note has no setting.
    /// </summary>
    internal static class SnipColors
    {
        private static readonly Color DefaultText = Color.FromArgb(33, 150, 243);
        private static readonly Color DefaultError = Color.FromArgb(244, 67, 54);
        private static readonly Color DefaultTick = Color.FromArgb(76, 175, 80);
        private static readonly Color DefaultTable = Color.FromArgb(156, 39, 176);
        private static readonly Color DefaultSum = Color.FromArgb(255, 152, 0);

        public static Color Note { get; } = Color.FromArgb(255, 193, 7);

        public static Color Text => Read(Settings?.TextSnipColor, DefaultText);

        public static Color Error => Read(Settings?.ErrorSnipColor, DefaultError);

        public static Color Tick => Read(Settings?.TickSnipColor, DefaultTick);

        public static Color Table => Read(Settings?.TableSnipColor, DefaultTable);

        public static Color Sum => Read(Settings?.SumSnipColor, DefaultSum);

        private static Properties.Settings Settings
        {
            get
            {
                try { return Properties.Settings.Default; }
                catch { return null; }
            }
        }

        private static Color Read(string stored, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(stored))
                return fallback;

            try
            {
                // Snip colours are compared by ARGB value, so the parsed colour is returned as a
                // plain ARGB colour rather than a named one.
                Color parsed = ColorTranslator.FromHtml(stored.Trim());
                return parsed.IsEmpty ? fallback : Color.FromArgb(parsed.ToArgb());
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }
}
