namespace Dradetor
{
    public abstract partial class HtmlReport
    {
        partial class Section
        {
            /// <summary>Nothing has been drawn in the section yet.</summary>
            public bool IsEmpty => B.Width <= 0 && B.Height <= 0;
        }

        /// <summary>A value with its share of the total, e.g. the parts' area of the sheet's area.</summary>
        protected void AddAggregated(Str name, float value, float total, ESemantics sem)
            => KV(name, $"{((double)value).ToS(sem)} ({(total > 0 ? value * 100 / total : 0):0.#}%)");
    }
}
