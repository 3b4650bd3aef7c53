/*
 * Links a Filter to a search target element: it enumerates Filter.Choice entries, narrows them by
 * context, highlights items and raises FilterContextUpdated.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Dradetor
{
    public interface IChoiceContext
    {
        Filter Filter { get; }
        FrameworkElement SearchTarget { get; }

        IEnumerable<Filter.Choice> ApplyContext(IEnumerable<Filter.Choice> choices);
        List<Filter.Choice> EnumerateChoices();
        void HighlightItems(IEnumerable<object> items);
        event Action FilterContextUpdated;
    }
}
