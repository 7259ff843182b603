/*
 * Provides UI text in two languages through one lookup, T, which picks one of two static
 * dictionaries from the public Current setting. T reads Current on each call, so changing it
 * affects only strings fetched afterwards. Several entries are composite format strings that are
 * returned unformatted, and the caller fills their placeholders. Both dictionaries hold the same
 * 29 keys in the same order, so every key present in one table also resolves in the other.
 */
using System.Collections.Generic;

namespace ScanAlignRhino.UI
{
    /// <summary>
    /// Languages available for the ScanAlign UI strings.
    /// </summary>
    public enum UiLanguage
    {
        /// <summary>
        /// Italiano is the first member, with value 0, so default(UiLanguage) and an uninitialized
        /// field both mean Italian.
        /// </summary>
        Italiano,
        English
    }

    /// <summary>
    /// Minimal translation lookup for the ScanAlign UI strings. Italian is the default; an unknown
    /// key is returned as is. We keep this in plain code (no .resx) for simplicity.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// Currently active language, defaulting to Italian.
        /// </summary>
        public static UiLanguage Current = UiLanguage.Italiano;

        /// <summary>
        /// Returns the text for the key in the current language, or the key itself if missing.
        /// </summary>
        public static string T(string key)
        {
            // Only English selects the English table. Any other value, including an out-of-range
            // value cast to UiLanguage, falls back to the Italian one.
            Dictionary<string, string> dict = Current == UiLanguage.English ? English : Italian;
            // The lookup uses the default case-sensitive comparer, so T("statusready") returns
            // "statusready" unchanged. A null key makes TryGetValue throw ArgumentNullException.
            // For a format entry the caller passes the result to string.Format: for example,
            // StatusProgress in English with ("Step", 42.6) yields "Status: Step (43%)", because
            // F0 rounds the percentage.
            return dict.TryGetValue(key, out string s) ? s : key;
        }

        /// <summary>
        /// A key added to only one table appears as the bare key when the other language is active.
        /// Placeholders must match across languages because callers format either text with the
        /// same arguments. StatusDone takes four arguments (three values with G4 and seconds with
        /// F1), DeviationTemplate takes two percentages with F2, and StatusError takes one message.
        /// </summary>
        private static readonly Dictionary<string, string> Italian = new Dictionary<string, string>
        {
            { "Title", "Allineamento scansioni" },
            { "InfoLabel", "Allineamento rigido: nessuna deformazione, nessuna scala." },
            { "HintLabel", "Seleziona TARGET (resta fermo) e SOURCE (si allinea). Mesh, Brep o superficie in qualsiasi combinazione." },
            { "PickTargetButton", "Seleziona TARGET (fermo)" },
            { "PickSourceButton", "Seleziona SOURCE (si muove)" },
            { "TargetPrefix", "Target: " },
            { "SourcePrefix", "Source: " },
            { "NoneSelected", "(nessuno)" },
            { "PresetVeloce", "Veloce" },
            { "PresetBilanciata", "Bilanciata" },
            { "PresetAccurata", "Accurata" },
            { "AdvancedHeader", "Avanzate" },
            { "SeedLabel", "Seed" },
            { "AlignButton", "Allinea per forma" },
            { "RestoreButton", "Ripristina ultimo allineamento" },
            { "StatusReady", "Stato: Pronto" },
            { "StatusSelectFirst", "Stato: seleziona target e source prima di allineare." },
            { "StatusRunning", "Stato: allineamento in corso..." },
            { "StatusProgress", "Stato: {0} ({1:F0}%)" },
            { "StatusDone", "Stato: completato — RMS {0:G4}, mediana {1:G4}, p95 {2:G4}, {3:F1}s" },
            { "StatusError", "Stato: ERRORE — {0}" },
            { "StatusRestored", "Stato: ripristinato all'allineamento precedente." },
            { "ErrorSourceGone", "L'oggetto SOURCE non e' piu' nel documento (e' stato eliminato?)." },
            { "ErrorReplaceFailed", "Impossibile applicare la trasformazione all'oggetto SOURCE." },
            { "ErrorNoInverse", "Stato: impossibile calcolare l'inversa dell'ultima trasformazione." },
            { "ErrorSourceNotFound", "Stato: oggetto SOURCE non trovato, impossibile ripristinare." },
            { "DeviationTemplate", "Scostamento dal target (RMS / diagonale target): prima {0:F2}% → dopo {1:F2}%" },
            { "PickTargetPrompt", "Seleziona la geometria TARGET (resta ferma)" },
            { "PickSourcePrompt", "Seleziona la geometria SOURCE (si allinea al target)" }
        };

        /// <summary>
        /// Each English value keeps the same placeholders and format specifiers as its Italian
        /// counterpart. For example, both StatusDone texts use {0:G4} through {3:F1}, so one
        /// formatting call works whichever language is current.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "Title", "Scan Alignment" },
            { "InfoLabel", "Rigid alignment: no deformation, no scaling." },
            { "HintLabel", "Pick TARGET (stays fixed) and SOURCE (gets aligned). Mesh, Brep or surface in any combination." },
            { "PickTargetButton", "Pick TARGET (fixed)" },
            { "PickSourceButton", "Pick SOURCE (moves)" },
            { "TargetPrefix", "Target: " },
            { "SourcePrefix", "Source: " },
            { "NoneSelected", "(none)" },
            { "PresetVeloce", "Fast" },
            { "PresetBilanciata", "Balanced" },
            { "PresetAccurata", "Accurate" },
            { "AdvancedHeader", "Advanced" },
            { "SeedLabel", "Seed" },
            { "AlignButton", "Align by shape" },
            { "RestoreButton", "Restore last alignment" },
            { "StatusReady", "Status: Ready" },
            { "StatusSelectFirst", "Status: select target and source before aligning." },
            { "StatusRunning", "Status: alignment in progress..." },
            { "StatusProgress", "Status: {0} ({1:F0}%)" },
            { "StatusDone", "Status: done — RMS {0:G4}, median {1:G4}, p95 {2:G4}, {3:F1}s" },
            { "StatusError", "Status: ERROR — {0}" },
            { "StatusRestored", "Status: restored to the previous alignment." },
            { "ErrorSourceGone", "The SOURCE object is no longer in the document (was it deleted?)." },
            { "ErrorReplaceFailed", "Could not apply the transform to the SOURCE object." },
            { "ErrorNoInverse", "Status: could not invert the last transform." },
            { "ErrorSourceNotFound", "Status: SOURCE object not found, cannot restore." },
            { "DeviationTemplate", "Deviation from target (RMS / target diagonal): before {0:F2}% → after {1:F2}%" },
            { "PickTargetPrompt", "Pick the TARGET geometry (stays fixed)" },
            { "PickSourcePrompt", "Pick the SOURCE geometry (aligns to target)" }
        };
    }
}
