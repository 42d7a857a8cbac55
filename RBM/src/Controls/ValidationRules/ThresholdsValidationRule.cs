using System.Globalization;
using System.Windows.Controls;

using RBM.Interfaces;

namespace RBM.Controls.ValidationRules
{
    /// <summary>
    /// Checks a warning or critical threshold: empty (unset) or a whole percent from 0 to 100.
    /// The rule passes everything unless IsActive, so typing flags nothing until the window
    /// validates on purpose.
    /// </summary>
    public class ThresholdsValidationRule : ValidationRule
    {
        public bool IsActive { get; set; }

        /// <summary>
        /// When set, the rule of the critical threshold also checks that the warning is below it.
        /// </summary>
        public IThresholdsProvider Provider { get; set; }

        /// <summary>
        /// Marks the rule of the critical threshold. The windows push the warning before the
        /// critical value, so only then does the provider hold the new warning to compare with.
        /// </summary>
        public bool IsCritical { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!IsActive)
            {
                return ValidationResult.ValidResult;
            }

            string text = value == null ? string.Empty : value.ToString().Trim();
            if (text.Length == 0)
            {
                return ValidationResult.ValidResult;
            }

            int threshold;
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out threshold) || threshold > 100)
            {
                return new ValidationResult(false, "Enter a percentage from 0 to 100, or leave it empty.");
            }

            int warning;
            if (IsCritical && Provider != null && Provider.Warning != null &&
                int.TryParse(Provider.Warning.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out warning) &&
                warning >= threshold)
            {
                return new ValidationResult(false, "The critical threshold must be above the warning threshold.");
            }

            return ValidationResult.ValidResult;
        }
    }
}
