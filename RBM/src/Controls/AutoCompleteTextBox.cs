/*
 * Gives a text box an autocomplete list that grows from strings passed to AddText. The constructor
 * pairs an AutoCompleteManager with a private in-memory provider. Once the control loads outside
 * the designer, the manager is attached and can ask the provider for stored entries that begin
 * with the typed text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using RBM.Interfaces;

namespace RBM.Controls
{
    public class AutoCompleteTextBox : TextBox
    {
        private AutoCompleteManager _acm;

        public AutoCompleteManager AutoCompleteManager
        {
            get { return _acm; }
        }

        public AutoCompleteTextBox()
        {
            _acm = new AutoCompleteManager();
            _acm.DataProvider = new AutoCompleteDataProvider();
            this.Loaded += new RoutedEventHandler(AutoCompleteTextBox_Loaded);
        }

        void AutoCompleteTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // In the designer the box is never attached, so it behaves as a plain TextBox there.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                _acm.AttachTextBox(this);
            }
        }

        public void AddText(string text)
        {
            // Null or empty text is ignored, so it never becomes an entry that would match every
            // pattern.
            if (!String.IsNullOrEmpty(text))
            {
                _acm.DataProvider.AddItem(text);
            }
        }

        private class AutoCompleteDataProvider : IAutoCompleteDataProvider
        {
            private List<string> _items = new List<string>();

            /// <summary>
            /// Matches are yielded lazily in the order they were added, using culture-sensitive
            /// StartsWith; an empty pattern yields every entry.
            /// </summary>
            public IEnumerable<string> GetItems(string textPattern)
            {
                foreach (string item in _items)
                {
                    if (item.StartsWith(textPattern))
                    {
                        yield return item;
                    }
                }
            }

            public void AddItem(string item)
            {
                // Duplicates are dropped with case-sensitive equality, so "abc" and "ABC" are both
                // kept.
                if (!_items.Contains(item))
                {
                    _items.Add(item);
                }
            }
        }
    }
}
