namespace PelvaLia.Core.Vision;

/// <summary>YCbCr → RGB conversion matrix selection.</summary>
public enum YuvMatrix
{
    /// <summary>
    /// Bt601 is value 0, so an unset matrix selects BT.601.
    /// </summary>
    Bt601,
    Bt709,
}
