namespace ScanAlignRhino.Algorithm
{
    /// <summary>
    /// Speed/accuracy trade-off chosen in the window; AlignmentSettings.ForPreset maps each to its
    /// settings.
    /// </summary>
    public enum QualityPreset
    {
        Veloce,
        Bilanciata,
        Accurata
    }
}
