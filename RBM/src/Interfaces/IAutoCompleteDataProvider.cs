using System.Collections.Generic;

namespace RBM.Interfaces
{
    /// <summary>
    /// Source of the suggestions that AutoCompleteManager shows while typing.
    /// </summary>
    public interface IAutoCompleteDataProvider
    {
        IEnumerable<string> GetItems(string textPattern);

        void AddItem(string item);
    }
}
