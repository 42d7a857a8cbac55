namespace RBM.Interfaces
{
    /// <summary>
    /// Holder of the warning and critical thresholds (percent, as text; empty when unset) that
    /// ThresholdsValidationRule checks against each other.
    /// </summary>
    public interface IThresholdsProvider
    {
        string Warning { get; }

        string Critical { get; }
    }
}
